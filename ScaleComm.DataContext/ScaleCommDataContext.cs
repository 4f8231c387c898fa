/*
 * Entity Framework context for the scale database, with cached static defaults. The static
 * constructor registers initializers whose Seed creates two insert procedures. The parameterless
 * constructor opens the connection at once and records success in IsContextInitialized, while the
 * bool constructor skips that setup and builds the defaults. SaveChanges stamps TimeCreated and
 * TimeModified by reflection and wraps failures in EFException. DefaultConfiguration and
 * DefaultBooth load the first row, or insert a default one, on first read.
 */
using ScaleComm.DataContext.Enumerations;
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;
using SydaRen.CommonComponents.Helpers;
using System.Net;
using static SydaRen.CommonComponents.DataAccess.EntityFrameworkWrapper;

namespace ScaleComm.DataContext
{
	public class ScaleCommDataContext : DbContext, IDisposable
	{

		static ScaleCommDataContext()
		{
			// Each SetInitializer call replaces the last, so the next line's initializer is the
			// one in effect: drop and recreate when the model changes.
			Database.SetInitializer<ScaleCommDataContext>(new CreateNonExistingInitializer());
			Database.SetInitializer<ScaleCommDataContext>(new DropCreateIfChangeInitializer());
		}


		private static Booth defaultBooth ;
		public static Booth DefaultBooth
		{
			get
			{
				// Built on first read and cached; if InitializeBooth returns null, the next read
				// tries again.
				if (defaultBooth == null)
				{
					defaultBooth = InitializeBooth();
				}

				return defaultBooth;
			}
		}

		public static Category DefaultCategory { get; private set; }

		private static  Configuration defaultConfiguration ;
		public static Configuration DefaultConfiguration
		{
			get
			{
				if (defaultConfiguration==null)
				{
					defaultConfiguration = InitializeConfiguration();
				}
				return defaultConfiguration;
			}
			set
			{
				defaultConfiguration = value;
			}
		}

		/// <summary>
		/// False when opening the connection failed, and never set by the bool constructor.
		/// </summary>
		public bool IsContextInitialized { get; private set; }
		public SecurEntityLib.DbContextHelper ContextHelper { get; private set; }

		#region ctor
		public ScaleCommDataContext()
		{
			try
			{
				// A connection opened by the caller stays open until the context is disposed,
				// instead of opening per query.
				if (Database.Connection.State != ConnectionState.Open)
				{
					Database.Connection.Open();
				}

				// With automatic detection off, edits to entities tracked without change-tracking
				// proxies are missed unless DetectChanges runs, so SaveChanges neither stamps nor
				// saves them.
				Configuration.AutoDetectChangesEnabled = false;
				// Skips [Required] and [StringLength] checks before saving; the database column
				// limits still apply.
				Configuration.ValidateOnSaveEnabled = false;
			}
			catch (Exception)
			{
				// The failure is swallowed; callers check IsContextInitialized to learn the
				// connection did not open.
				IsContextInitialized = false;
				return;
			}

			IsContextInitialized = true;
		}

		/// <summary>
		/// Leaves the connection and both Configuration switches at EF defaults, so change
		/// detection and validation stay on where defaults are built.
		/// </summary>
		public ScaleCommDataContext(bool isInitializing) { }
		#endregion
		
		#region DbSets
		public DbSet<Booth> Booths { get; set; }
		public DbSet<Category> Categories { get; set; }
		public DbSet<Item> Items { get; set; }
		public DbSet<ReceiptItem> ReceiptItems { get; set; }
		public DbSet<SalesReceipt> SalesReceipt { get; set; }
		public DbSet<Scale> Scales { get; set; }
		public DbSet<Log> Logs { get; set; }
		public DbSet<ScaleItem> ScaleItems { get; set; }
		public DbSet<Configuration> Configurations { get; set; }

		#endregion
		#region overrides

		#region OnModelCreating

		protected override void OnModelCreating(DbModelBuilder modelBuilder)
		{
			// Every property named RowVersion becomes a concurrency token: an update or delete
			// whose RowVersion no longer matches the row fails.
			modelBuilder.Properties()
				.Where(p => p.Name == "RowVersion")
				.Configure(p => p.IsConcurrencyToken(true));
			base.OnModelCreating(modelBuilder);
		}
		#endregion

		#region SaveChanges

		public override int SaveChanges()
		{
			var entries = ChangeTracker.Entries();
			if (entries != null)
			{
				// Deleted entries are skipped; Added ones get both times, Modified ones only
				// TimeModified.
				foreach (var entry in entries.Where(c => c.State != EntityState.Unchanged))
				{
					if (entry.State == EntityState.Added)
					{
						// Each saved entity type needs both properties; GetProperty returns null
						// otherwise and SetValue throws here, outside the EFException wrapping.
						PropertyInfo property = entry.Entity.GetType().GetProperty("TimeCreated");
						property.SetValue(entry.Entity, DateTime.Now, null);
						property = entry.Entity.GetType().GetProperty("TimeModified");
						property.SetValue(entry.Entity, DateTime.Now, null);
					}
					else if (entry.State == EntityState.Modified)
					{
						var property = entry.Entity.GetType().GetProperty("TimeModified");
						property.SetValue(entry.Entity, DateTime.Now, null);
					}
				}
			}

			try
			{
				return base.SaveChanges();
			}
			catch (Exception ex)
			{
				// Callers see concurrency and database errors as EFException wrapping the original
				// exception.
				throw new EFException(ex);
			}
		}
		#endregion

		#region seed
		public void Seed()
		{
			// Both statements share one try with an empty catch: if the first fails, the second is
			// not run and no error surfaces.
			try
			{
				// The stored procedures through which Sales.SaveReceipts stores received receipts.
				Database.ExecuteSqlCommand(@"CREATE PROCEDURE [dbo].[Sp_Insertsalesreceipt]
	@TimeCreated datetime, @TimeModified datetime, @ServerSalesTime datetime, @ScaleSalesTime datetime,
	@ReceiptNumber int, @Total float, @DicountPercent float, @DicountAmount float, @IsRead bit, @Scale_Id int
AS
	INSERT INTO [dbo].[SalesReceipts] ([TimeCreated], [TimeModified], [ServerSalesTime], [ScaleSalesTime],
		[ReceiptNumber], [Total], [DicountPercent], [DicountAmount], [IsRead], [Scale_Id])
	VALUES (@TimeCreated, @TimeModified, @ServerSalesTime, @ScaleSalesTime,
		@ReceiptNumber, @Total, @DicountPercent, @DicountAmount, @IsRead, @Scale_Id)");
				Database.ExecuteSqlCommand(@"CREATE PROCEDURE [dbo].[Sp_InsertReceiptItem]
	@TimeCreated datetime, @TimeModified datetime, @Quantity float, @TotalPrice float, @UnitPrice float,
	@Item_Id int, @SalesReceipt_Id int
AS
	INSERT INTO [dbo].[ReceiptItems] ([TimeCreated], [TimeModified], [Quantity], [TotalPrice], [UnitPrice],
		[Item_Id], [SalesReceipt_Id])
	VALUES (@TimeCreated, @TimeModified, @Quantity, @TotalPrice, @UnitPrice, @Item_Id, @SalesReceipt_Id)");
			}
			catch (Exception)
			{
			}
		}
		#endregion


		#endregion

		#region private methods

		#region initializeConfiguration

		private static Configuration InitializeConfiguration()
		{
			Configuration cfg = null;
			try
			{
				IPAddress[] ips=TCPIPHelper.GetActiveIPAddress();
				using (ScaleCommDataContext context = new ScaleCommDataContext(true))
				{
					cfg = context.Configurations.FirstOrDefault();
					if (cfg == null)
					{
						cfg = new Configuration()
						{
							SendMaxRetryCount = 10, 
							SendTimerEnabled = false, 
							SendTimerIntervalSeconds = Convert.ToInt32(new TimeSpan(0, 1, 0).TotalSeconds),
							ServerIpAddress = ips.Length>0?ips.FirstOrDefault().ToString():"127.0.0.1",
							License = Enumerations.LicenseType.Developer	,
							TrialDays = "0",
							TrialStat = TrialStatus.Initial,
							ScaleRxPortDefault = 3000,
							Title = "Default",
							WcfServicePort=2015,
							RestServicePort=2016,
							PingTimerEnabled=false,
							PingTimerIntervalSeconds=5
						};

						context.Configurations.Add(cfg);
					}
					else
					{
						// An existing row keeps its other settings, but its ServerIpAddress is
						// refreshed to the first active address on every initialization.
						cfg.ServerIpAddress = ips.Length > 0 ? ips.FirstOrDefault().ToString() : "127.0.0.1";
					}
					context.SaveChanges();
				}
			}
			catch (Exception ex)
			{
				// Logs and still returns cfg: null if reading failed, or the object built or read
				// so far if saving failed.
				Log.CreateLog(ex);
			}

			return cfg;
		}
		#endregion
		
		private static Booth InitializeBooth()
		{
			Booth booth = null;
			try
			{
				using (ScaleCommDataContext context = new ScaleCommDataContext(true))
				{
					booth = context.Booths.FirstOrDefault();
					if (booth == null)
					{
						booth = new Booth()
						{
							Code = 0,
							Name = "Default"
						};

						context.Booths.Add(booth);
					}
					context.SaveChanges();
				}
			}
			catch (Exception ex)
			{
				Log.CreateLog(ex);
			}

			return booth;
		}
		#endregion
	}

	#region initializers
	public class DropCreateIfChangeInitializer : DropCreateDatabaseIfModelChanges<ScaleCommDataContext>
	{
		/// <summary>
		/// Seed runs after the database is created, so the insert procedures exist from first use.
		/// </summary>
		protected override void Seed(ScaleCommDataContext context)
		{
			context.Seed();
			base.Seed(context);
		}
	}

	public class CreateNonExistingInitializer : CreateDatabaseIfNotExists<ScaleCommDataContext>
	{
		protected override void Seed(ScaleCommDataContext context)
		{
			context.Seed();
			base.Seed(context);
		}
	}

	public class DropCreateAlwaysInitializer : DropCreateDatabaseAlways<ScaleCommDataContext>
	{
		protected override void Seed(ScaleCommDataContext context)
		{
			context.Seed();
			base.Seed(context);
		}
	}
	#endregion
}
