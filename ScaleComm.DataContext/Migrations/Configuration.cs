/*
 * Migration settings for ScaleCommDataContext that allow automatic migrations when the model
 * changes.
 */
using System.Data.Entity.Migrations;

namespace ScaleComm.DataContext.Migrations
{
	internal sealed class Configuration : DbMigrationsConfiguration<ScaleCommDataContext>
	{
		public Configuration()
		{
			this.AutomaticMigrationsEnabled = true;
		}
	}
}
