/*
 * Keeps a database of scales, items and sales receipts in step with networked scales, in both
 * directions. Outbound, item data is upserted through the Entity Framework context and recorded as
 * ScaleItem rows with a batch number and send status, then pushed through DibalScaleWrapper;
 * failed sends stay Queued for ResendQueuedScaleItems to retry. Inbound, StartRecieving opens a
 * TcpListener per scale on its TxPortNumber, and RecieveAndSave accepts each connection, cuts the
 * bytes into fixed-length registers and hands them to SaveReceipts, which writes receipts through
 * stored procedures. The static listener, client and thread dictionaries are shared by every Sales
 * instance, so StopRecieving can close what an earlier instance opened. The remaining methods read
 * receipts back as contract objects and maintain scales, booths and configuration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ScaleComm.DataContext;
using ScaleComm.DataContext.Enumerations;
using ScaleComm.DibalWrapper;
using ScaleComm.WcfService.Contracts.Entities;
using ScaleComm.WcfService.Contracts.Enumerations;
using SydaRen.CommonComponents.Helpers;
using ListenerDictionary = System.Collections.Generic.Dictionary<ScaleComm.DataContext.Scale, System.Net.Sockets.TcpListener>;

namespace ScaleComm.WcfService.Business
{
    /// <summary>
    /// Built on ScaleCommDB, which supplies Context and a bool-returning SaveChanges(). Where
    /// SaveChanges() returns false, the code treats the save as failed and reloads the entity.
    /// Calls to Context.SaveChanges() instead let exceptions reach the caller or the method's own
    /// catch.
    /// </summary>
    public class Sales : ScaleCommDB
    {
        /// <summary>
        /// Backs RecieverThreads and is created on first access through that property.
        /// </summary>
        static Dictionary<Scale, Thread> recieversThreads;

        /// <summary>
        /// Used only to size the receive buffer in RecieveAndSave. Half of it, rounded down, is the
        /// number of registers one read can hold: 99 / 2 = 49.5, so 49.
        /// </summary>
        private const int MaxItemsPerReceipt = 99;
        /// <summary>
        /// Every register a scale sends is taken as exactly this many ASCII bytes. RecieveAndSave
        /// cuts the received buffer at multiples of 130, and each slice is parsed as one register.
        /// </summary>
        private const int RegisterLength = 130;

        /// <summary>
        /// Backing field for ConnectionString. It stays empty until it is first read or set.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Used only by SaveReceipts for its DataWrapper. The value is read from the
        /// ScaleCommDataContext entry of the application configuration the first time it is needed,
        /// unless a value was set before. Setting it to null or empty makes the next get read the
        /// configuration again.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (string.IsNullOrEmpty(connectionString))
                    connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["ScaleCommDataContext"].ConnectionString;
                return connectionString;
            }
            set
            {
                connectionString = value;
            }
        }

        /// <summary>
        /// One TcpListener per scale, shared by all Sales instances because it is static.
        /// StartRecieving adds or replaces entries, RecieveAndSave reads them, and StopRecieving
        /// stops and removes them.
        /// </summary>
        static ListenerDictionary listenerDictionary;
        /// <summary>
        /// Creates the dictionary on first access, so callers never see null.
        /// </summary>
        public static ListenerDictionary ListenerDictionary
        {
            get
            {
                if (listenerDictionary == null) listenerDictionary = new ListenerDictionary();
                return listenerDictionary;
            }
        }

        /// <summary>
        /// Holds the last accepted connection of each scale. RecieveAndSave adds or replaces
        /// entries under a lock, and StopRecieving closes and removes them.
        /// </summary>
        static Dictionary<Scale, System.Net.Sockets.TcpClient> clientDictionary;
        /// <summary>
        /// Created lazily in the same way as ListenerDictionary.
        /// </summary>
        public static Dictionary<Scale, System.Net.Sockets.TcpClient> ClientDictionary
        {
            get
            {
                if (clientDictionary == null) clientDictionary = new Dictionary<Scale, System.Net.Sockets.TcpClient>();
                return clientDictionary;
            }
        }

        /// <summary>
        /// Created lazily in the same way as the listener and client dictionaries.
        /// </summary>
        public static Dictionary<Scale, System.Threading.Thread> RecieverThreads
        {
            get
            {
                if (recieversThreads == null) recieversThreads = new Dictionary<Scale, Thread>();
                return recieversThreads;
            }
        }

        /// <summary>
        /// Sync Items and Scale
        /// ScaleItems are also syned
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="batchNumber"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public bool SyncScale(WcfScale scale, int batchNumber, WcfItem[] items = null)
        {
            // A scale is matched on both code and IP address. A known code arriving with a new
            // address is therefore added as a second scale row rather than updating the first one.
            Scale scaleEntity = Context.Scales.FirstOrDefault(c => c.Code == scale.Code && c.IPAddress == scale.IpAddress);

            if (scaleEntity == null)    //if scale is new
            {
                // The model is converted by enum name: the contract value's name is parsed into
                // the DataContext enum, which throws if that enum has no member of the same name.
                scaleEntity = new Scale
                {
                    Display = scale.Display,
                    IPAddress = scale.IpAddress,
                    Model = (DataContext.Enumerations.ScaleModel)Enum.Parse(typeof(DataContext.Enumerations.ScaleModel), scale.Model.ToString()),
                    MasterAddress = scale.MasterAddress,
                    RxPortNumber = scale.RxPort,
                    TxPortNumber = scale.TxPort,
                    Code = scale.Code
                }; Context.Scales.Add(scaleEntity);
            }
            else
            {
                // Code and IP address are the match keys, so they stay as they are. The other
                // connection settings are overwritten from the request.
                scaleEntity.Display = scale.Display;
                scaleEntity.Model = (DataContext.Enumerations.ScaleModel)Enum.Parse(typeof(DataContext.Enumerations.ScaleModel), scale.Model.ToString());
                scaleEntity.MasterAddress = scale.MasterAddress;
                scaleEntity.RxPortNumber = scale.RxPort;
                scaleEntity.TxPortNumber = scale.TxPort;
                Context.Entry(scaleEntity).State = EntityState.Modified;
            }

            // The scale is saved first so that a new scale has an Id before ScaleItems that
            // reference it are added. A row changed elsewhere, as by the ping timer, is read again.
            if (!SaveChanges())
                Context.Entry(scaleEntity).Reload();

            // Every item is synced against the saved scale with the same batch number. The bool
            // each SyncItems call returns is not checked, so the method's result reflects only the
            // final save below.
            if (items != null)
            foreach (var item in items)
                SyncItems(item,batchNumber,scaleEntity);

            return SaveChanges();
        }

        /// <summary>
        /// Scale items are also synced
        /// </summary>
        /// <param name="scales"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public bool SyncScaleItem(WcfScale[] scales, WcfItem[] items)
        {
            try
            {
                // The next batch number is one above the largest stored one. With no ScaleItems,
                // the nullable Max gives null, so the first batch is 1. For example, a stored
                // maximum of 7 gives batch 8 to every scale in this call.
                var batchNumber = Context.ScaleItems.Select(c => (int?)c.BatchNumber).Max() ?? 0;
                batchNumber += 1;

                foreach (WcfScale scale in scales)
                {
                    // Each scale's RxPort is replaced with the configured default before syncing,
                    // so the value sent by the caller is never stored.
                    scale.RxPort = ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault;
                    // The SyncScale result is ignored. Only an exception turns the overall result
                    // to false, and scales synced before that exception stay saved.
                    this.SyncScale(scale, batchNumber,items);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Retries every Queued ScaleItem once and tallies the outcomes in a ResendResult.
        /// </summary>
        public ResendResult ResendQueuedScaleItems()
        {
            var result = new ResendResult();
            var sendResult = "";
            var message="";
            
            // The queued items are read in full first, so that each change can be saved inside the
            // loop.
            foreach (var scaleItem in GetScaleItemsByStatus(SendStatus.Queued).ToList())
            {
               // SendToScale dereferences the Scale and Item navigation properties, which
               // GetScaleItemsByStatus eager-loads. Any reply other than the exact string OK
               // counts as a failed send.
               sendResult = SendToScale(scaleItem,out message);

                if (sendResult == "OK")
                {
                    result.SentCount += 1;
                    scaleItem.SendStatus = SendStatus.Sent;
                }
                else
                {
                    // RetryCount counts failed sends. An item whose next count still fits within
                    // SendMaxRetryCount stays queued, otherwise it is marked failed and no longer
                    // resent; with a maximum of 3, the third failure is still queued and the fourth
                    // is failed.
                    if ( (scaleItem.RetryCount + 1) <= ScaleCommDataContext.DefaultConfiguration.SendMaxRetryCount)
                        result.QueuedCount += 1;
                    else
                    {
                        result.FailedCount += 1;
                        scaleItem.SendStatus = SendStatus.Failed;
                    }

                    scaleItem.RetryCount = scaleItem.RetryCount + 1;
                }
                // Each item is saved on its own, so a conflict on one row does not undo the
                // changes already saved for the others.
                Context.Entry(scaleItem).State = EntityState.Modified;
                // A row changed elsewhere is read again and sent on the next run.
                if (!SaveChanges())
                    Context.Entry(scaleItem).Reload();
            }

            // Each processed item adds to exactly one of SentCount, QueuedCount and FailedCount,
            // so their sum is the number of items handled.
            return result;
        }

        /// <summary>
        /// Pings all Scales
        /// </summary>
        /// <returns>Returns false if pinging a scale raised an error</returns>
        public bool PingScales()
        {
            // Becomes false only when a ping call throws. A ping that simply fails leaves it true
            // but marks that scale as disconnected.
            bool successfullConnection = true;
            // All scales, including soft-deleted ones, are loaded first and then pinged one by
            // one.
            var scales = Context.Scales.ToList();
            var success = false;

            foreach (var scale in scales)
            {
                success = false;
                try
                {
                    success = SydaRen.CommonComponents.Helpers.TCPIPHelper.IsPingSuccessfull(scale.IPAddress);
                }
                catch (Exception)
                {
                    successfullConnection = false;
                    success = false;
                }

                try
                {
                    // Connection state and check time are saved per scale, so an exception on one
                    // save is logged and the loop moves on. Such save errors do not change the
                    // return value.
                    scale.IsConnected = success;
                    scale.LastConnectionCheckTime = DateTime.Now;

                    Context.Entry(scale).State = EntityState.Modified;
                    Context.SaveChanges();
                }
                catch (Exception e)
                {
                    // A row changed elsewhere is read again, so the next ping can save it.
                    Context.Entry(scale).Reload();
                    Log.CreateLog(e.GetFullMessage());
                }
            }

            return successfullConnection;
        }

        /// <summary>
        /// Send Item to Scales
        /// In success status is Success
        /// In Failure status is Queued and Messages will be returned
        /// </summary>
        /// <param name="scaleCode"></param>
        /// <param name="wcfItem"></param>
        /// <returns></returns>
        public ItemSyncResult SyncScaleItems(int scaleCode, WcfItem wcfItem)
        {
            var result = new ItemSyncResult();
            // The scale is looked up by code only. An unknown code returns InvalidScaleCode before
            // anything is written.
            Scale scale = Context.Scales.FirstOrDefault(c => c.Code == scaleCode);
            Item item;

            if (scale == null)
            {
                result.Status = ItemSyncStatus.InvalidScaleCode;
                return result;
            }

            //Add item
            item = Context.Items.FirstOrDefault(c => c.Code == wcfItem.Code);
            // The item is upserted by code. Its Type goes through the same name-based enum
            // conversion used for scale models, which throws when the names do not match.
            if (item == null)
            {
                item = new Item
               {
                   Code = wcfItem.Code,
                   DirectKey = wcfItem.DirectKey,
                   Name = wcfItem.ItemName,
                   Price = wcfItem.Price,
                   Type = (DataContext.Enumerations.ItemType)Enum.Parse(typeof(DataContext.Enumerations.ItemType),wcfItem.Type.ToString())
               }; 
                Context.Items.Add(item);
            }
            else
            {
                item.DirectKey = wcfItem.DirectKey;
                item.Name = wcfItem.ItemName;
                item.Price = wcfItem.Price;
                item.Type = (DataContext.Enumerations.ItemType)Enum.Parse(typeof(DataContext.Enumerations.ItemType), wcfItem.Type.ToString());
                Context.Entry(item).State = EntityState.Modified;
            }

            // Saved on its own, so the item change remains even if creating or sending the
            // ScaleItem fails later. This method has no catch, so any exception from here on
            // reaches the caller.
            Context.SaveChanges();
            // Every call takes a new batch number, the stored maximum plus one, so a single-item
            // sync forms its own batch.
            var batchNumber =  Context.ScaleItems.Select(c => (int?)c.BatchNumber).Max() ?? 0;
            batchNumber += 1;

            // A new ScaleItem is added on every call, whereas SyncItems first checks for an
            // existing scale–item pair. DirectKey is copied from the item as it is at this moment.
            var scaleItem = new ScaleItem
            {
                Scale = scale,
                Item = item,
                BatchNumber = batchNumber,
                SendStatus = SendStatus.Stored,
                DirectKey = item.DirectKey
            }; Context.ScaleItems.Add(scaleItem);
            // The ScaleItem is saved as Stored before sending, so it is recorded even if the send
            // throws.
            Context.SaveChanges();


            var message = "";
            var sendResult = SendToScale(scaleItem, out message);
            // Only the exact reply OK counts as sent. Otherwise the row becomes Queued with its
            // RetryCount unchanged, so ResendQueuedScaleItems picks it up, and the caller gets one
            // fixed message.
            if (sendResult == "OK")
            {
                scaleItem.SendStatus = SendStatus.Sent;
                Context.Entry(scaleItem).State = EntityState.Modified;
                result.Status = ItemSyncStatus.Success;
            }
            else
            {
                scaleItem.SendStatus = SendStatus.Queued;
                Context.Entry(scaleItem).State = EntityState.Modified;
                result.Messages = new string[]{"کالا فرستاده نشد و در صف ارسال مجدد قرار گرفت "};
                result.Status = ItemSyncStatus.Failure;
            }
            
            Context.SaveChanges();

            return result;
        }

        /// <summary>
        /// Pushes one ScaleItem to its scale as a single-element item send and returns the
        /// wrapper's reply text, which callers compare with OK. The wrapper is created on the
        /// configured server IP address and disposed when the send returns, whether or not it
        /// succeeds.
        /// </summary>
        public string SendToScale(ScaleItem scaleItem, out string message)
        {
            string result = message = string.Empty;
            using (DibalScaleWrapper scaleWrapper = new DibalScaleWrapper(ScaleCommDataContext.DefaultConfiguration.ServerIpAddress))
            {
                // Scale fields come from scaleItem.Scale, so that navigation property must be
                // loaded. Display, section and logs path are sent empty.
                DibalScaleWrapper.DibalScale[] scales = new DibalScaleWrapper.DibalScale[1];
                scales[0].display = "";
                scales[0].group = scaleItem.Scale.Group;
                scales[0].IpAddress = scaleItem.Scale.IPAddress;
                scales[0].logsPath = "";
                scales[0].masterAddress = scaleItem.Scale.MasterAddress;
                // The model is always sent as this fixed string, whatever scale.Model holds.
                scales[0].model = "500RANGE";
                scales[0].rxPort = scaleItem.Scale.RxPortNumber;
                scales[0].section = "";
                scales[0].txPort = scaleItem.Scale.TxPortNumber;

                DibalScaleWrapper.DibalItem2[] items = new DibalScaleWrapper.DibalItem2[1];
                // Every item on this path is sent with action M. The array overload below takes
                // the action from the request instead.
                items[0].action = 'M';
                items[0].alterPrice = scaleItem.Item.AlterPrice;
                items[0].code = scaleItem.Item.Code;
                // DirectKey comes from the ScaleItem, which holds the value copied when the row
                // was created, not from the current Item row.
                items[0].directKey = scaleItem.DirectKey;
                items[0].EAN13Format = scaleItem.Item.EAN13Format;
                // A null scanner value is sent as an empty string.
                items[0].EANScanner = scaleItem.Item.EANScanner!=null? scaleItem.Item.EANScanner:"";
                // Dates are formatted by ToPersianDate with a dash separator. An item without a
                // date sends ten zero characters.
                items[0].expiryDate = scaleItem.Item.ExpiryDate.HasValue? scaleItem.Item.ExpiryDate.Value.ToPersianDate('-'):"0000000000";
                items[0].extraDate = scaleItem.Item.ExtraDate.HasValue ? scaleItem.Item.ExtraDate.Value.ToPersianDate('-') : "0000000000";
                items[0].itemName = scaleItem.Item.Name;
                items[0].itemName2 = "";
                items[0].labelFormat = scaleItem.Item.LabelFormat;
                // Stored prices are divided by 100 for the wrapper. For example, a stored Price of
                // 1250 is sent as 12.5.
                items[0].offerPrice = scaleItem.Item.OfferPrice / 100d;
                items[0].price = scaleItem.Item.Price / 100d;
                // Product class, direct number and section are always zero on this path.
                items[0].productClass = 0;
                items[0].productDirectNumber = 0;
                items[0].section = 0;
                items[0].tare = scaleItem.Item.Tare;
                items[0].textG = "";
                // Type is sent as the enum's underlying number.
                items[0].type = Convert.ToInt32(scaleItem.Item.Type);
                items[0].VATType = scaleItem.Item.VatType;

                result = scaleWrapper.ItemSend(scales, items,false,0,out message);
            }

            return result;
        }

        /// <summary>
        /// Sends contract scales and items in one ItemSend call, mapping them directly without
        /// reading or writing the database. The reply text is returned in the same way as the
        /// ScaleItem overload.
        /// </summary>
        public string SendToScale(WcfScale[] scales, WcfItem[] items, out string message)
        {
            string result = message = string.Empty;
            using (DibalScaleWrapper scaleWrapper = new DibalScaleWrapper(ScaleCommDataContext.DefaultConfiguration.ServerIpAddress))
            {
                var scalesLen = scales.Count();
                // One wrapper entry is built per contract scale, keeping the input order.
                DibalScaleWrapper.DibalScale[] dibalScales = new DibalScaleWrapper.DibalScale[scalesLen];

                for (int i = 0; i < scalesLen; i++)
                {
                    dibalScales[i].display = "";
                    dibalScales[i].group = scales[i].Group;
                    dibalScales[i].IpAddress = scales[i].IpAddress;
                    dibalScales[i].logsPath = "";
                    dibalScales[i].masterAddress = scales[i].MasterAddress;
                    // The model is fixed here too, while the section comes from the contract
                    // scale, unlike the ScaleItem overload.
                    dibalScales[i].model = "500RANGE";
                    dibalScales[i].rxPort = scales[i].RxPort;
                    dibalScales[i].section = scales[i].Section;
                    dibalScales[i].txPort = scales[i].TxPort;
                }

                var itemsLen = items.Count();
                DibalScaleWrapper.DibalItem2[] dibalItems = new DibalScaleWrapper.DibalItem2[itemsLen];

                for (int j = 0; j < itemsLen; j++)
                {
                    // The action is the first character of the name of the Action value.
                    dibalItems[j].action = items[j].Action.ToString()[0];
                    dibalItems[j].alterPrice = items[j].AlterPrice;
                    dibalItems[j].code = items[j].Code;
                    dibalItems[j].directKey = items[j].DirectKey;

                    dibalItems[j].EAN13Format = items[j].EAN13Format;
                    dibalItems[j].EANScanner = items[j].EANScanner;
                    // DateTime.MinValue, the default of an unset DateTime, is sent as ten zero
                    // characters; any later date is formatted with ToPersianDate.
                    dibalItems[j].expiryDate = items[j].ExpiryDate > DateTime.MinValue? items[j].ExpiryDate.ToPersianDate('-'): "0000000000";
                    dibalItems[j].extraDate = items[j].ExtraDate > DateTime.MinValue ? items[j].ExtraDate.ToPersianDate('-') : "0000000000";
                    dibalItems[j].itemName = items[j].ItemName;
                    dibalItems[j].itemName2 = items[j].ItemName2;
                    dibalItems[j].labelFormat = items[j].LabelFormat;
                    // The same division by 100 as the ScaleItem overload applies: an OfferPrice of
                    // 990 becomes 9.9.
                    dibalItems[j].offerPrice = items[j].OfferPrice / 100d;
                    dibalItems[j].price = items[j].Price / 100d;
                    dibalItems[j].productClass = items[j].ProductClass;
                    dibalItems[j].productDirectNumber = items[j].ProductDirectNumber;
                    dibalItems[j].section = items[j].Section;
                    dibalItems[j].tare = items[j].Tare;
                    dibalItems[j].textG = items[j].TextG;
                    dibalItems[j].type = Convert.ToInt32(items[j].Type);
                    dibalItems[j].VATType = items[j].VATType;
                }
                result = scaleWrapper.ItemSend(dibalScales, dibalItems, false, 0, out message);
            }

            return result;
        }

        /// <summary>
        /// Update scaleItem status
        /// </summary>
        /// <param name="scales"></param>
        /// <param name="items"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool UpdateScaleItemStatus(WcfScale[] scales , WcfItem[] items, SendStatus status)
        {
            // Applies one status to every scale–item pair, and returns true for empty arrays.
            // Because && short-circuits, once an update returns false the remaining pairs are not
            // updated and the result stays false.
            bool result = true;
            foreach (var scale in scales)
            {
                foreach (var item in items)
                {
                    result = result && UpdateScaleItemStatus(scale, item, status);
                }
            }
            return result;
        }

        public bool UpdateScaleItemStatus(WcfScale scale, WcfItem item, SendStatus status)
        {
            // The ScaleItem is found by item code and scale code.
            var scaleItem = Context.ScaleItems.FirstOrDefault(c => c.Item.Code == item.Code && c.Scale.Code == scale.Code);
            // Only the first matching ScaleItem is changed, even when SyncScaleItems has created
            // several for the same pair. A missing pair returns true, as if the update had been
            // made.
            if (scaleItem != null)
            {
                scaleItem.SendStatus = status;
                // Setting Queued also counts a retry, in line with the RetryCount bookkeeping of
                // ResendQueuedScaleItems.
                if (status == SendStatus.Queued)
                    scaleItem.RetryCount++;
                Context.Entry(scaleItem).State = EntityState.Modified;
                return SaveChanges();
            }
            else return true;
        }

        /// <summary>
        /// Returns a deferred query, so nothing is read until it is enumerated. Scale and Item are
        /// eager-loaded because SendToScale reads both.
        /// </summary>
        public IEnumerable<ScaleItem> GetScaleItemsByStatus(SendStatus status)
        {
            return Context.ScaleItems.Include("Scale").Include("Item").Where(c => c.SendStatus == status);
        }

        public void StopRecieving()
        {
            // A ToList snapshot is taken because StopRecieving(scale) removes entries from
            // ClientDictionary while the loop runs. Only scales with an accepted connection are
            // visited, so a listener whose scale never connected is not stopped here.
            foreach (var client in ClientDictionary.ToList())
            {
               StopRecieving(client.Key);
            }
        }

        /// <summary>
        /// Stops the scale's listener and closes its last connection. It returns false if either
        /// step threw, including when there was nothing to stop.
        /// </summary>
        public bool StopRecieving(Scale scale)
        {
            bool result = true;

            // The listener is found by Id, not by instance. When none matches, FirstOrDefault
            // yields a default pair whose Key is null; the indexer below then throws, and the
            // result becomes false.
            var existingScale = ListenerDictionary.Where(c => c.Key.Id == scale.Id).FirstOrDefault().Key;
            try
            {
                // Stopping the listener completes its pending BeginAcceptTcpClient. RecieveAndSave
                // then returns at the dictionary lookup or at EndAcceptTcpClient, without
                // beginning another accept.
                ListenerDictionary[existingScale].Stop();
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                // The entry is removed even when Stop threw, so a later StartRecieving creates a
                // fresh listener. A scale without a listener has no entry.
                if (existingScale != null)
                    ListenerDictionary.Remove(existingScale);
            }

            try
            {
                // The client is looked up by the given scale instance. A scale with no accepted
                // connection throws here, which makes the result false.
                ClientDictionary[scale].Close();
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                if (existingScale != null)
                    ClientDictionary.Remove(existingScale);
            }
            return result;
        }

        /// <summary>
        /// Start Recieving from all the registered scales
        /// </summary>
        /// <returns>Returns for each scale whether listening started</returns>
        public Dictionary<Scale, bool> StartRecieving()
        {
            // Each non-deleted scale is tried on its own, so one port that cannot be bound does
            // not stop the others.
            Dictionary<Scale, bool> result = new Dictionary<Scale,bool>();
            foreach (var scale in Context.Scales.Where(c=>c.IsDeleted==false))
            {
                result.Add(scale, StartRecieving(scale));
            }
            return result;
        }

        /// <summary>
        /// Start Recieving from the given scale
        /// </summary>
        /// <param name="scale"></param>
        /// <returns>Returns true if starting succeeds</returns>
        public bool StartRecieving(Scale scale)
        {
            try
            {
                // The listener binds to the configured server IP address at the scale's
                // TxPortNumber. RecieveAndSave accepts only connections coming from the scale's
                // own address.
                IPAddress ipAddress = IPAddress.Parse(ScaleCommDataContext.DefaultConfiguration.ServerIpAddress);
                TcpListener listener = new TcpListener(ipAddress, scale.TxPortNumber);
                // Start binds the port. A port already in use raises SocketException, which is
                // logged and returns false, and no dictionary entry is made.
                listener.Start();

                // An existing entry for the same key is replaced. The new listener becomes the one
                // that RecieveAndSave and StopRecieving use.
                if (!ListenerDictionary.Keys.Contains(scale))
                {
                    ListenerDictionary.Add(scale, listener);
                }
                else
                    ListenerDictionary[scale] = listener;

                // The scale is passed as the async state so the callback knows which scale and
                // listener it serves. Each callback begins the next accept itself, so only one
                // accept is pending per listener.
                listener.BeginAcceptTcpClient(new AsyncCallback(RecieveAndSave), scale);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Log.CreateLog(e);
                return false; 
            }

            return true;
        }

        /// <summary>
        /// This is asynchronous method - You dont need to call it - Used by Socket Listener
        /// </summary>
        /// <param name="asyncResult"></param>
        public void RecieveAndSave(IAsyncResult asyncResult)
        {
            IPAddress ipAddress = IPAddress.Parse(ScaleCommDataContext.DefaultConfiguration.ServerIpAddress);
            // The scale comes from the state given to BeginAcceptTcpClient, and the listener is
            // then found by that same key.
            Scale currentScale = (Scale)asyncResult.AsyncState;
            TcpListener listener=null;

            // StopRecieving removes the entry while this callback may run, so it is looked up once.
            if (!ListenerDictionary.TryGetValue(currentScale, out listener))
                return;

            // A stopped listener no longer has a bound socket, so the callback ends without
            // accepting.
            if (listener == null || listener.Server == null || !listener.Server.IsBound)
                return;
            System.Net.Sockets.TcpClient client=null;
            

            try
            {
                // EndAcceptTcpClient throws once the listener has been stopped. In that case no
                // new accept is begun, which ends the chain for this listener.
                client = listener.EndAcceptTcpClient(asyncResult);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Log.CreateLog(e);
                return;
            }
            catch (ObjectDisposedException e)
            {
                Log.CreateLog(e);
                return;
            }

            // A connection reset before this point has no remote end point any more.
            IPEndPoint remoteEndPoint = null;
            try
            {
                remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Log.CreateLog(e);
            }

            // Connections from any address other than the scale's are closed without being read,
            // and listening resumes for the next connection.
            if (remoteEndPoint == null || !IsScaleAddress(currentScale, remoteEndPoint.Address))
            {
                try
                {
                    client.Close();
                }
                catch (Exception e)
                {
                    Log.CreateLog(e);
                }

                try
                {
                    listener.BeginAcceptTcpClient(new AsyncCallback(RecieveAndSave), currentScale);
                }
                catch (Exception e)
                {
                    Log.CreateLog(e);
                }
                return;
            }

            // The receive time is taken when the connection is accepted, before the wait. It
            // becomes the ServerSalesTime of every receipt in this batch.
            DateTime recieveDateTime = DateTime.Now;

            // The connection is held for seven seconds before the single Read below. Data arriving
            // after that Read is not read from this connection, and the callback thread is blocked
            // for the whole wait.
            Thread.Sleep(7000);

            System.Net.Sockets.NetworkStream networkStream = client.GetStream();

            // The buffer holds 49 registers: 99 / 2 is 49.5, floored to 49, and 49 × 130 gives
            // 6370 bytes.
            int readLen = Convert.ToInt32(Math.Floor(MaxItemsPerReceipt / 2f));
            int recieveLen = RegisterLength * readLen;
            int recievedLen = 0;
            byte[] bytes = new byte[recieveLen];

            try
            {
                recievedLen = networkStream.Read(bytes, 0, bytes.Length);
                // Only whole registers are counted. For example, 390 bytes give 3, and 400 bytes
                // also give 3, with the 10-byte remainder dropped. A closed connection reads 0
                // bytes and so yields no registers.
                readLen = recievedLen / RegisterLength;
            }
            catch (Exception e)
            {
                // The broken connection is closed and the scale is listened to again.
                Log.CreateLog(e);
                client.Close();
                try
                {
                    listener.BeginAcceptTcpClient(new AsyncCallback(RecieveAndSave), currentScale);
                }
                catch (Exception ex)
                {
                    Log.CreateLog(ex);
                }
                return;
            }

            int index = 0;
            List<byte> returnBytes = new List<byte>();
            List<string> registersString = new List<string>();
            for (int i = 0; i < readLen; i++)
            {

                // Each register is decoded as ASCII from its 130-byte slice. NUL bytes become
                // spaces, so an all-NUL slice counts as blank and ends the loop.
                index = i * RegisterLength;
                string singleReceipt = Encoding.ASCII.GetString(bytes, index, RegisterLength);

                singleReceipt = singleReceipt.Replace(Convert.ToChar(0), ' ');

                if (!string.IsNullOrWhiteSpace(singleReceipt))
                {
                    registersString.Add(singleReceipt);
                }
                else
                    break;
            }
            
            // The accepted client is remembered per scale so StopRecieving can close it; a newer
            // connection closes and replaces the older entry. Scales deliver at the same time, so
            // the shared dictionary is changed under a lock.
            lock (ClientDictionary)
            if (!ClientDictionary.Keys.Contains(currentScale))
            {
                ClientDictionary.Add(currentScale, client);
            }
            else
            {
                ClientDictionary[currentScale].Close();
                ClientDictionary[currentScale] = client;
            }
           
            // Each register string is parsed into Register_LY by Reflection.StringToClass. Its
            // LineArticle2 text is then parsed again below into a second line.
            var registers = Reflection.StringToClass<Register_LY>(registersString.ToArray());

            foreach (var register in registers)
            {
                // The second line is attached only when its item code is not six zeros and its
                // amount is not ten zeros. ConvertToReceiptItem then records it as an extra
                // receipt item.
                var lineArticle2 = Reflection.StringToClass<LineArticle2>(register.LineArticle2);
                //Just if there is any discount
                if (lineArticle2.ItemCode != "000000" && lineArticle2.Amount != "0000000000")
                    register.Article2 = lineArticle2;
            }

            // SaveReceipts runs on the callback thread and its bool result is ignored. Listening
            // resumes only after it returns.
            SaveReceipts(currentScale, registers,recieveDateTime);

            try
            {
                listener.BeginAcceptTcpClient(new AsyncCallback(RecieveAndSave), currentScale);
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
            }

        }

        /// <summary>
        /// Decides whether a connection came from the scale's configured host. A literal IP is
        /// compared directly; otherwise the value is resolved through DNS and any of its addresses
        /// may match. Empty input, unresolvable names and DNS errors all return false.
        /// </summary>
        private static bool IsScaleAddress(Scale scale, IPAddress remoteAddress)
        {
            if (scale == null || remoteAddress == null || string.IsNullOrWhiteSpace(scale.IPAddress))
                return false;

            var scaleHost = scale.IPAddress.Trim();
            IPAddress scaleAddress;
            if (IPAddress.TryParse(scaleHost, out scaleAddress))
                return scaleAddress.Equals(remoteAddress);

            try
            {
                return Dns.GetHostAddresses(scaleHost).Any(a => a.Equals(remoteAddress));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes registers as receipts and receipt items through stored procedures on a
        /// DataWrapper opened on ConnectionString, outside the Entity Framework context. After
        /// sorting, consecutive registers with the same TicketNumber form one receipt. For example,
        /// tickets 5, 5, 7 give two receipt inserts, the first holding the items of two registers.
        /// </summary>
        public bool SaveReceipts(Scale currentScale,Register_LY[] registers,DateTime recieveDateTime)
        {
            //Order registers by ticket number
            registers = registers.OrderBy(c => c.TicketNumber).ToArray();
            List<SalesReceipt> receipts = new List<SalesReceipt>();
            SalesReceipt currentReceipt = null;

            string currentTicketNumber = "";

            try
            {
                using (SydaRen.CommonComponents.DataAccess.DataWrapper dataWrapper = new SydaRen.CommonComponents.DataAccess.DataWrapper(ConnectionString))
                {
                    // Holds the id of the receipt inserted most recently, or 0 when its insert
                    // failed; the items that follow are written against it.
                    var newTicket = 0;
                    var getLastIdQuery = "select max(Id) from SalesReceipts where Scale_Id = @Scale_Id and ReceiptNumber = @ReceiptNumber";

                    foreach (var register in registers)
                    {
                        //init data
                        if (register.TicketNumber != currentTicketNumber)
                        {
                            currentTicketNumber = register.TicketNumber;
                            // ConvertToReceipt supplies the values. Fields it could not convert
                            // keep their defaults and are inserted that way.
                            currentReceipt = ConvertToReceipt(currentScale, register, recieveDateTime);

                            var queryParameters = new List<SqlParameter>();
                            // Both timestamps are the server's current time at insert. IsRead
                            // starts false, and ServerSalesTime is the moment the connection was
                            // accepted.
                            queryParameters.Add(new SqlParameter("TimeCreated", DateTime.Now));
                            queryParameters.Add(new SqlParameter("TimeModified", DateTime.Now));
                            queryParameters.Add(new SqlParameter("ServerSalesTime", currentReceipt.ServerSalesTime));
                            queryParameters.Add(new SqlParameter("ScaleSalesTime", currentReceipt.ScaleSalesTime));
                            queryParameters.Add(new SqlParameter("ReceiptNumber", currentReceipt.ReceiptNumber));
                            queryParameters.Add(new SqlParameter("Total", currentReceipt.Total));
                            queryParameters.Add(new SqlParameter("DicountPercent", currentReceipt.DicountPercent));
                            queryParameters.Add(new SqlParameter("DicountAmount", currentReceipt.DicountAmount));
                            queryParameters.Add(new SqlParameter("IsRead", false));
                            queryParameters.Add(new SqlParameter("Scale_Id", currentScale.Id));
                            try
                            {
                                dataWrapper.ExecuteNonQuery("Sp_Insertsalesreceipt", queryParameters, CommandType.StoredProcedure);
                                // The new receipt's id is read back as the largest Id among this
                                // scale's receipts with this number (a scale's registers are saved
                                // one connection at a time), and every item of this ticket is then
                                // linked to that id.
                                newTicket = Convert.ToInt32(dataWrapper.ExecuteScalar(getLastIdQuery, new List<SqlParameter> {
                                    new SqlParameter("Scale_Id", currentScale.Id), new SqlParameter("ReceiptNumber", currentReceipt.ReceiptNumber) }));
                            }
                            catch (Exception e)
                            {
                                Log.CreateLog(e);
                                newTicket = 0;
                            }
                        }

                        // The items of a ticket whose receipt was not stored are not written.
                        if (newTicket == 0)
                            continue;

                        // ConvertToReceiptItem returns null when an item code is not found in
                        // Items; such a register adds no items, and the rest of the batch is saved.
                        var receiptItems = ConvertToReceiptItem(register) ?? new ReceiptItem[0];

                        foreach (ReceiptItem item in receiptItems)
                        {
                            var queryParameters = new List<SqlParameter>();
                            queryParameters.Add(new SqlParameter("TimeCreated", DateTime.Now));
                            queryParameters.Add(new SqlParameter("TimeModified", DateTime.Now));
                            queryParameters.Add(new SqlParameter("Quantity", item.Quantity));
                            queryParameters.Add(new SqlParameter("TotalPrice", item.TotalPrice));
                            queryParameters.Add(new SqlParameter("UnitPrice", item.UnitPrice));
                            // Only the item's Id is used, so it does not matter that
                            // ConvertToReceiptItem loaded the Item through its own context.
                            queryParameters.Add(new SqlParameter("Item_Id", item.Item.Id));
                            queryParameters.Add(new SqlParameter("SalesReceipt_Id", newTicket));

                            try
                            {
                                // A failed item insert is swallowed without logging. The receipt
                                // and its other items remain stored.
                                dataWrapper.ExecuteNonQuery("Sp_InsertReceiptItem", queryParameters, CommandType.StoredProcedure);
                            }
                            catch (Exception)
                            { }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when something outside the per-insert catches throws, such as a
                // non-numeric item code in ConvertToReceiptItem. Registers after that point are
                // not saved, while rows already inserted stay.
                Log.CreateLog(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds an unsaved SalesReceipt from a register's text fields. Conversion errors are
        /// handled here, so the method itself does not throw on bad text.
        /// </summary>
        private SalesReceipt ConvertToReceipt(Scale currentScale,Register_LY currentRegister,DateTime recieveDateTime)
        {
            var receipt = new SalesReceipt();

            try
            {
                // An unreadable scale date becomes DateTime.MinValue instead of failing the
                // receipt.
                receipt.ScaleSalesTime = currentRegister.DateTimeString.ToDateTime();
            }
            catch (Exception)
            {
                receipt.ScaleSalesTime = DateTime.MinValue;
            }
            // The assignments run in order, so the first failed conversion leaves that field and
            // every later one at its default. For example, a non-numeric DiscountPercent leaves
            // ReceiptNumber at 0 and Total at 0. DicountAmount is not set here.
            try
            {
                receipt.ServerSalesTime = recieveDateTime;
                receipt.DicountPercent = Convert.ToDouble(currentRegister.DiscountPercent);
                receipt.ReceiptNumber = Convert.ToInt32(currentRegister.TicketNumber);
                receipt.Total = Convert.ToDouble(currentRegister.TotalAmount);
                receipt.Scale = currentScale;
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
            }

            return receipt;
        }

        /// <summary>
        /// Turns one register into one or two ReceiptItems, looking items up by code in a fresh
        /// ScaleCommDataContext. If the main item or the second line's item is unknown, null is
        /// returned and neither item is recorded.
        /// </summary>
        private ReceiptItem[] ConvertToReceiptItem(Register_LY currentRegister)
        {
            var items = new List<ReceiptItem>();

            // Convert.ToInt32 throws on a non-numeric code, and the exception is not caught here.
            int itemcode = Convert.ToInt32(currentRegister.ItemCode);

            using (ScaleCommDataContext entities = new ScaleCommDataContext())
            {

                Item currentItem = entities.Items.FirstOrDefault(c => c.Code == itemcode);
                ReceiptItem newItem = null;
                if (currentItem != null)
                {
                    var totalPrice = Convert.ToDouble(currentRegister.Amount);
                    var unitPrice = Convert.ToDouble(currentRegister.Price);
                    // Weight is divided by 1000, so a register weight of 1500 gives a quantity of
                    // 1.5. Amount and price are taken as they are, without the division by 100
                    // that is applied when sending.
                    newItem = new ReceiptItem
                    {
                        Item = currentItem,
                        Quantity = Convert.ToDouble(currentRegister.Weight) / 1000,
                        TotalPrice = totalPrice,
                        UnitPrice = unitPrice
                    };

                    items.Add(newItem);
                }
                else return null;

                if (currentRegister.Article2 != null)
                {

                    itemcode = Convert.ToInt32(currentRegister.Article2.ItemCode);
                    currentItem = entities.Items.FirstOrDefault(c => c.Code == itemcode);
                    newItem = null;

                    if (currentItem != null)
                    {
                        var totalPrice = Convert.ToDouble(currentRegister.Article2.Amount);
                        var unitPrice = Convert.ToDouble(currentRegister.Article2.Price);
                        newItem = new ReceiptItem
                        {
                            Item = currentItem,
                            Quantity = Convert.ToDouble(currentRegister.Article2.Weight) / 1000,
                            TotalPrice = totalPrice,
                            UnitPrice = unitPrice
                        };
                    }
                    else return null;

                    items.Add(newItem);
                }
                return items.ToArray();
            }
        }

        public WcfSalesReceipt[] RecieveSaleReceipts(DateTime saleTimeFrom, DateTime salesTimeTo)
        {
            // Covers the receipts of every scale in the range.
            return RecieveSaleReceipts(saleTimeFrom, salesTimeTo, null);
        }

        /// <summary>
        /// Returns the receipts whose scale time lies in the inclusive range, assembled from one
        /// query row per receipt item.
        /// </summary>
        public WcfSalesReceipt[] RecieveSaleReceipts(DateTime saleTimeFrom, DateTime salesTimeTo,Scale[] scalesToBeRecieved=null)
        {
            List<WcfSalesReceipt> saleReceipts = new List<WcfSalesReceipt>();

            // The query of every scale is replaced when scales are given; both keep the receipts
            // whose scale sales time lies in the range.
            var receiptItems = from receiptItem in Context.ReceiptItems.Include("SalesReceipt").Include("Scale").Include("Item")
                               where receiptItem.SalesReceipt.ScaleSalesTime >= saleTimeFrom && receiptItem.SalesReceipt.ScaleSalesTime <= salesTimeTo
                               orderby receiptItem.SalesReceipt.ReceiptNumber
                               select new
                               {
                                   DicountAmount =receiptItem.SalesReceipt.DicountAmount,
                                   DicountPercent = receiptItem.SalesReceipt.DicountPercent,
                                   ReceiptNumber = receiptItem.SalesReceipt.ReceiptNumber,
                                   SalesTime = receiptItem.SalesReceipt.ScaleSalesTime,
                                   ScaleCode = receiptItem.SalesReceipt.Scale.Code,
                                   ItemCode = receiptItem.Item.Code,
                                   ItemName = receiptItem.Item.Name,
                                   UnitPrice = receiptItem.UnitPrice,
                                   Quantity = receiptItem.Quantity,
                               };

            if (scalesToBeRecieved != null)
            {
                // Only the Ids of the given scales are used, so any Scale objects carrying the
                // right Ids select them. An empty array matches no receipts.
                var scaleIDs = scalesToBeRecieved.Select(c => c.Id).ToArray();
                receiptItems = from receiptItem in Context.ReceiptItems.Include("SalesReceipt").Include("Scale").Include("Item")
                               where scaleIDs.Contains(receiptItem.SalesReceipt.Scale.Id)
                               && receiptItem.SalesReceipt.ScaleSalesTime >= saleTimeFrom && receiptItem.SalesReceipt.ScaleSalesTime <= salesTimeTo
                               orderby receiptItem.SalesReceipt.ReceiptNumber
                               select new
                               {
                                   DicountAmount = receiptItem.SalesReceipt.DicountAmount,
                                   DicountPercent = receiptItem.SalesReceipt.DicountPercent,
                                   ReceiptNumber = receiptItem.SalesReceipt.ReceiptNumber,
                                   SalesTime = receiptItem.SalesReceipt.ScaleSalesTime,
                                   ScaleCode = receiptItem.SalesReceipt.Scale.Code,
                                   ItemCode = receiptItem.Item.Code,
                                   ItemName = receiptItem.Item.Name,
                                   UnitPrice = receiptItem.UnitPrice,
                                   Quantity = receiptItem.Quantity,
                               };
            }

            WcfSalesReceipt salesReceipt = null;
            int receiptNumber = 0;

            // Rows arrive ordered by receipt number, and a new WcfSalesReceipt starts whenever the
            // number changes. For example, numbers 3, 3, 4 give one receipt with two items and one
            // with a single item. The receipt built last is added after the loop.
            foreach (var item in receiptItems)
            {
                if (item.ReceiptNumber != receiptNumber)
                {
                    if (salesReceipt == null)
                    {
                        salesReceipt = new WcfSalesReceipt
                        {
                            DicountAmount = item.DicountAmount,
                            DicountPercent = item.DicountPercent,
                            ReceiptNumber = item.ReceiptNumber,
                            ScaleCode = item.ScaleCode,
                            SalesDateTime = item.SalesTime,
                            SalesDate = item.SalesTime.ToPersianDate('-'),
                            SalesTime = item.SalesTime.ToTimeString(default(DateTimeHelpers.TimeFormat), ':'),
                        };


                    }
                    else
                    {
                        saleReceipts.Add(salesReceipt);

                        salesReceipt = new WcfSalesReceipt
                        {
                            DicountAmount = item.DicountAmount,
                            DicountPercent = item.DicountPercent,
                            ReceiptNumber = item.ReceiptNumber,
                            ScaleCode = item.ScaleCode,
                            SalesDateTime = item.SalesTime,
                            SalesDate = item.SalesTime.ToPersianDate('-'),
                            SalesTime = string.Format("{0}:{1}:{2}",item.SalesTime.Hour,item.SalesTime.Minute,item.SalesTime.Second),
                        };
                    }
                    receiptNumber = item.ReceiptNumber;
                }
                // Each row adds one item with code, name, unit price and quantity. TotalPrice is
                // not filled on this path.
                salesReceipt.Items.Add(new WcfReceiptItem
                    {
                        Code = item.ItemCode,
                        Name = item.ItemName,
                        UnitPrice = item.UnitPrice,
                        Quantity = item.Quantity
                    }
                    );
            }

            if (salesReceipt != null)
                saleReceipts.Add(salesReceipt);

            return saleReceipts.ToArray();
        }

        public WcfSalesReceipt[] RecieveSaleReceiptsByScale(DateTime saleTimeFrom, DateTime salesTimeTo, int[] scaleCodes)
        {
            // Codes are first resolved to Scale entities, and unknown codes drop out. When no code
            // matches, the filter is empty and no receipts are returned.
            var scales = GetScales(scaleCodes).ToArray();
            return RecieveSaleReceipts(saleTimeFrom,salesTimeTo,scales);
        }

        /// <summary>
        /// Gives a wcf sales receipt by decoding bar code data and query db for the data
        /// </summary>
        /// <param name="receiptBarCode"></param>
        /// <returns></returns>
        public WcfSalesReceipt RecieveSaleReceipts(string receiptBarCode)
        {
            // The barcode text is parsed into ReceiptBarCode. An invalid barcode returns null
            // without running a query.
            var barCode = Reflection.StringToClass<ReceiptBarCode>(receiptBarCode);
            WcfSalesReceipt receipt=null;

            if (barCode.IsValid)
            {
                // Matches scale code, total and receipt number. When several receipts match, the
                // one with the latest scale time is returned.
                var salesReceipt = Context.SalesReceipt.Include("Scale")
                    .Where(c => c.Scale.Code == barCode.ScaleCode && c.Total == barCode.TotalPrice && c.ReceiptNumber == barCode.ReceiptNumber)
                    .OrderByDescending(c => c.ScaleSalesTime).FirstOrDefault();

                receipt = ToWcfSalesReceipt(salesReceipt);
            }
            return receipt;
        }

        /// <summary>
        /// The numberOfReceipts-th most recently received receipt, 1 being the last one; null when
        /// fewer receipts are stored.
        /// </summary>
        public WcfSalesReceipt RecieveLastReceipts(int numberOfReceipts)
        {
            // Ordering by Id follows insertion order. For example, a value of 2 skips the newest
            // receipt and returns the one before it.
            var salesReceipt = Context.SalesReceipt.Include("Scale")
                .OrderByDescending(c => c.Id).Skip(numberOfReceipts - 1).FirstOrDefault();

            return ToWcfSalesReceipt(salesReceipt);
        }

        /// <summary>
        /// Maps a stored receipt and its items to the contract, and maps null to null. Scale must
        /// be loaded, which both callers ensure with Include. The items are read by a second query
        /// on the receipt's Id.
        /// </summary>
        private WcfSalesReceipt ToWcfSalesReceipt(SalesReceipt salesReceipt)
        {
            WcfSalesReceipt receipt = null;
            if (salesReceipt != null)
            {
                receipt = new WcfSalesReceipt
                {
                    DicountAmount = salesReceipt.DicountAmount,
                    DicountPercent = salesReceipt.DicountPercent,
                    ReceiptNumber = salesReceipt.ReceiptNumber,
                    ScaleCode = salesReceipt.Scale.Code,
                    SalesDateTime = salesReceipt.ScaleSalesTime,
                    SalesDate = salesReceipt.ScaleSalesTime.ToPersianDate('-'),
                    SalesTime = salesReceipt.ScaleSalesTime.ToTimeString(default(DateTimeHelpers.TimeFormat), ':'),
                    IsRead = salesReceipt.IsRead,
                    TotalAmount = salesReceipt.Total
                };

                var receiptItems = Context.ReceiptItems.Include("Item").Where(c => c.SalesReceipt.Id == salesReceipt.Id);

                foreach (var item in receiptItems)
                {
                    receipt.Items.Add(new WcfReceiptItem
                    {
                        Code = item.Item.Code,
                        Name = item.Item.Name,
                        UnitPrice = item.UnitPrice,
                        Quantity = item.Quantity,
                        TotalPrice = item.TotalPrice
                    }
                );
                }

            }
            return receipt;
        }

        /// <summary>
        /// Flattens one scale's receipts in the inclusive range into one row per receipt item. An
        /// unknown scale code returns an empty array.
        /// </summary>
        public WcfSingleItemReceipt[] ReceiveSingleItemReceipts(int scaleCode, DateTime startDate, DateTime endDate)
        {
            List<WcfSingleItemReceipt> results = new List<WcfSingleItemReceipt>();
            var currentScale = Context.Scales.FirstOrDefault(c => c.Code == scaleCode);

            if (currentScale != null)
            {
                results = (from receiptItem in Context.ReceiptItems.
                              Include("SalesReceipt").Include("Scale").Include("Item")
                              where receiptItem.SalesReceipt.Scale.Id == currentScale.Id &&
                              receiptItem.SalesReceipt.ScaleSalesTime >=startDate && 
                              receiptItem.SalesReceipt.ScaleSalesTime <= endDate
                              select new WcfSingleItemReceipt
                              {
                                  DicountAmount = receiptItem.SalesReceipt.DicountAmount,
                                  DicountPercent = receiptItem.SalesReceipt.DicountPercent,
                                  ReceiptNumber = receiptItem.SalesReceipt.ReceiptNumber,
                                  SalesDateTime =receiptItem.SalesReceipt.ScaleSalesTime, 
                                  ScaleCode = receiptItem.SalesReceipt.Scale.Code,
                                  ItemCode = receiptItem.Item.Code,
                                  ItemName = receiptItem.Item.Name,
                                  UnitPrice = receiptItem.UnitPrice,
                                  Quantity = receiptItem.Quantity,
                                  TotalAmount = receiptItem.UnitPrice,
                                  TotalPrice = receiptItem.TotalPrice
                              }).ToList();


                // Date and time strings are filled after ToList, since these helper methods run in
                // memory rather than inside the database query.
                foreach (var item in results)
                {
                    item.SalesDate = item.SalesDateTime.ToPersianDate('-');
                    item.SalesTime = item.SalesDateTime.ToTimeString(default(DateTimeHelpers.TimeFormat), ':');
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Returns a deferred query for the scales whose codes appear in the input. Duplicate codes
        /// are removed before the query is built.
        /// </summary>
        public IEnumerable<Scale> GetScales(WcfScale[] wcfScales)
        {
            List<int> scaleCodes = new List<int>();
            foreach (var scale in wcfScales)
            {
                scaleCodes.Add(scale.Code);
            }
            scaleCodes = scaleCodes.Distinct().ToList();
            return Context.Scales.Where(c => scaleCodes.Contains(c.Code));
        }

        public IEnumerable<Scale> GetScales(int[] scaleCodes)
        {
            // Works like the overload above but on plain codes; the parameter is replaced by its
            // distinct copy before querying.
            scaleCodes = scaleCodes.Distinct().ToArray();
            return Context.Scales.Where(c => scaleCodes.Contains(c.Code));
        }

        /// <summary>
        /// Sync items with scale
        /// If scale is not given - It acts as it is in sync
        /// Else the given item is put in the queue to be sent
        /// </summary>
        /// <param name="wcfItem"></param>
        /// <param name="batchNumber"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public bool SyncItems(WcfItem wcfItem,int batchNumber,Scale scale=null)
        {
            // Upserts the item by code. When a scale is given, a Stored ScaleItem links the two so
            // that the item can be sent later.
            Item currentItem = Context.Items.FirstOrDefault(c => c.Code == wcfItem.Code);

            if (currentItem == null)
            {
                currentItem = new Item
                {
                    AlterPrice = wcfItem.AlterPrice,
                    Code = wcfItem.Code,
                    DirectKey = wcfItem.DirectKey,
                    Name = wcfItem.ItemName,
                    Price = wcfItem.Price,
                    Type = (DataContext.Enumerations.ItemType)Enum.Parse(typeof(DataContext.Enumerations.ItemType), wcfItem.Type.ToString()),
                };

                Context.Items.Add(currentItem);
                // The new item is saved before its ScaleItem is added, so the item stays stored
                // even when saving the link fails.
                SaveChanges();

                if (scale != null)
                {
                    Context.ScaleItems.Add(new ScaleItem { Scale = scale, Item = currentItem, 
                        BatchNumber = batchNumber,SendStatus=SendStatus.Stored,DirectKey = currentItem.DirectKey });
                }
            }
            else
            {
                currentItem.AlterPrice = wcfItem.AlterPrice;
                currentItem.Code = wcfItem.Code;
                currentItem.DirectKey = wcfItem.DirectKey;
                currentItem.Name = wcfItem.ItemName;
                currentItem.Price = wcfItem.Price;
                currentItem.Type = (DataContext.Enumerations.ItemType)Enum.Parse(typeof(DataContext.Enumerations.ItemType), wcfItem.Type.ToString());
                Context.Entry(currentItem).State = EntityState.Modified;


                // An existing item gets a link only if none exists yet for this item code and
                // scale. An existing link keeps its old batch number and status.
                if ((scale != null))
                {
                    //check if the item is not already added for scale's list
                    if(!Context.ScaleItems.Any(c => c.Item.Code == currentItem.Code && c.Scale.Id == scale.Id))
                    Context.ScaleItems.Add(new ScaleItem { 
                        Scale = scale, Item = currentItem, BatchNumber = batchNumber ,
                        SendStatus = SendStatus.Stored,DirectKey = currentItem.DirectKey
                    });
                }
            }
            // Returns the result of this last save. With no scale given, only the item is written.
            return SaveChanges();
        }

        /// <summary>
        /// Lists scales as contract objects, including soft-deleted ones. A null or empty code
        /// array means all scales.
        /// </summary>
        public WcfScale[] GetWcfScales(int[] scaleCodes=null)
        {
            var result = new List<WcfScale>();
            // AsEnumerable loads every scale and then filters in memory.
            var scales = Context.Scales.AsEnumerable();
            if (scaleCodes != null && scaleCodes.Length > 0)
                scales = scales.Where(c => scaleCodes.Contains(c.Code));

            foreach (var scale in scales)
            {
                // Model is parsed as the DataContext enum and then cast to the contract enum. That
                // cast maps by underlying number, not by name.
                result.Add(new WcfScale
                {
                    Code = scale.Code,
                    Display = scale.Display,
                    Group = scale.Group,
                    IpAddress = scale.IPAddress,
                    MasterAddress = scale.MasterAddress,
                    Model = (Contracts.Enumerations.ScaleModel)Enum.Parse(typeof(DataContext.Enumerations.ScaleModel),scale.Model.ToString()),
                    RxPort = scale.RxPortNumber,
                    TxPort = scale.TxPortNumber
                });
            }

            return result.ToArray();
        }

        /// <summary>
        /// Uses the same mapping as GetWcfScales, but filters in memory by the code of each scale's
        /// Booth.
        /// </summary>
        public WcfScale[] GetWcfScalesByBooth(int[] boothCodes  = null)
        {
            var result = new List<WcfScale>();
            var scales = Context.Scales.AsEnumerable();
            if (boothCodes != null && boothCodes.Length > 0)
                scales = scales.Where(c => boothCodes.Contains(c.Booth.Code));

            foreach (var scale in scales)
            {
                result.Add(new WcfScale
                {
                    Code = scale.Code,
                    Display = scale.Display,
                    Group = scale.Group,
                    IpAddress = scale.IPAddress,
                    MasterAddress = scale.MasterAddress,
                    Model = (Contracts.Enumerations.ScaleModel)Enum.Parse(typeof(DataContext.Enumerations.ScaleModel), scale.Model.ToString()),
                    RxPort = scale.RxPortNumber,
                    TxPort = scale.TxPortNumber
                });
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns every booth as code and name.
        /// </summary>
        public WcfBooth[] GetBooth()
        {
            var result = new List<WcfBooth>();
            foreach (var booth in Context.Booths)
            {
                result.Add(new WcfBooth
                {
                    Code = booth.Code,
                    Name = booth.Name
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads the in-memory DefaultConfiguration rather than the database, so it reflects the
        /// last SetConfiguration. SendTimerIntervalSeconds is filled from PingTimerIntervalSeconds,
        /// the same field SetConfiguration writes it back to. Any exception is logged and null is
        /// returned.
        /// </summary>
        public WcfConfiguration GetConfiguration(string title = "")
        {
            WcfConfiguration config = null;

            try
            {
                title = title.Trim();
                var defaultConfig = ScaleCommDataContext.DefaultConfiguration;

                config = new WcfConfiguration
                {

                    ScaleRxPort = defaultConfig.ScaleRxPortDefault,
                    ServerIpAddress = defaultConfig.ServerIpAddress,
                    Title = defaultConfig.Title,
                    SendMaxRetryCount = defaultConfig.SendMaxRetryCount,
                    SendTimerEnabled = defaultConfig.SendTimerEnabled,
                    SendTimerIntervalSeconds = defaultConfig.PingTimerIntervalSeconds,
                    WCFServicePort = defaultConfig.WcfServicePort,
                    RESTServicePort = defaultConfig.RestServicePort
                };
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
            }
            return config;
        }

        /// <summary>
        /// Updates the configuration row named by Title, or the first row when no title is given,
        /// and creates a row titled Default when none exists. Any exception is logged and returns
        /// Failure.
        /// </summary>
        public ConfigurationChangeResult SetConfiguration(WcfConfiguration wcfConfig)
        {
            try
            {
                // Title is no data member, so it comes as null over SOAP.
                var title = wcfConfig.Title?.Trim();
                Configuration dbConfig=null;

                if (!string.IsNullOrEmpty(title))
                {
                    dbConfig = Context.Configurations.FirstOrDefault(c => c.Title == title);
                }
                else
                {
                    dbConfig = Context.Configurations.FirstOrDefault();
                }


                if (dbConfig != null)
                {
                    // The contract's SendTimerIntervalSeconds is stored in
                    // PingTimerIntervalSeconds, the reverse of the mapping used by
                    // GetConfiguration.
                    dbConfig.SendTimerEnabled = wcfConfig.SendTimerEnabled;
                    dbConfig.PingTimerIntervalSeconds = wcfConfig.SendTimerIntervalSeconds;
                    dbConfig.SendMaxRetryCount = wcfConfig.SendMaxRetryCount;

                    if (wcfConfig.ScaleRxPort != dbConfig.ScaleRxPortDefault || wcfConfig.ScaleTxPort != wcfConfig.ScaleTxPort)
                    {
                        foreach (var scale in Context.Scales)
                        {
                            dbConfig.ScaleRxPortDefault = wcfConfig.ScaleRxPort;
                        }
                    }

                    dbConfig.ServerIpAddress = wcfConfig.ServerIpAddress;
                    dbConfig.WcfServicePort = wcfConfig.WCFServicePort;
                    dbConfig.RestServicePort = wcfConfig.RESTServicePort;
                }
                else
                {
                    dbConfig = new Configuration
                    {
                        SendTimerEnabled = wcfConfig.SendTimerEnabled,
                        PingTimerIntervalSeconds = wcfConfig.SendTimerIntervalSeconds,
                        SendMaxRetryCount = wcfConfig.SendMaxRetryCount,
                        ScaleRxPortDefault = wcfConfig.ScaleRxPort,
                        ServerIpAddress = wcfConfig.ServerIpAddress,
                        WcfServicePort = wcfConfig.WCFServicePort,
                        RestServicePort = wcfConfig.RESTServicePort,
                        Title = "Default"
                    };
                    Context.Configurations.Add(dbConfig);
                }

                // The row is saved, then replaces the in-memory default.
                Context.SaveChanges();
                // Later reads of DefaultConfiguration, as in StartRecieving, SendToScale and
                // ResendQueuedScaleItems, use the new values. Listeners that are already running
                // keep their ports.
                ScaleCommDataContext.DefaultConfiguration = dbConfig;
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
                return ConfigurationChangeResult.Failure;
            }
            return ConfigurationChangeResult.Success;
        }

        /// <summary>
        /// Any exception while adding is logged and reported as Failure.
        /// </summary>
        public EntityChangeResult AddBooth(WcfBooth wcfBooth)
        {
            try
            {
                Context.Booths.Add(new Booth { 
                    Code = wcfBooth.Code,
                    Name = wcfBooth.Name
                });
                Context.SaveChanges();
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
                return EntityChangeResult.Failure;
            }
            return EntityChangeResult.Success;
        }

        public EntityChangeResult EditBooth(WcfBooth wcfBooth)
        {
            try
            {
                // A booth code that is not found is reported as Failure.
                var booth = Context.Booths.FirstOrDefault(c => c.Code == wcfBooth.Code);
                if (booth != null)
                {
                    booth.Name = wcfBooth.Name;
                    Context.Entry(booth).State = EntityState.Modified;
                    Context.SaveChanges();
                }
                else return EntityChangeResult.Failure;
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
                return EntityChangeResult.Failure;
            }
            return EntityChangeResult.Success;
        }

        public EntityChangeResult DeleteBooth(WcfBooth wcfBooth)
        {
            try
            {
                var booth = Context.Booths.FirstOrDefault(c => c.Code == wcfBooth.Code);
                // A booth that is not found still reports Success. A delete that throws is logged
                // and gives Failure.
                if (booth!=null)
                {
                    Context.Booths.Remove(booth);
                    Context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
                return EntityChangeResult.Failure;
            }
            return EntityChangeResult.Success;
        }

        /// <summary>
        /// Returns non-deleted scales only, unlike GetWcfScales.
        /// </summary>
        public WcfScale[] GetScales()
        {
            var result = new List<WcfScale>();
            foreach (var scale in Context.Scales.Where(c=>c.IsDeleted==false))
            {
                result.Add( new WcfScale
                {
                    Code = scale.Code,
                    Display = scale.Display,
                    Group = scale.Group,
                    IpAddress = scale.IPAddress,
                    MasterAddress = scale.MasterAddress,
                    Model = (Contracts.Enumerations.ScaleModel)Enum.Parse(typeof(DataContext.Enumerations.ScaleModel),scale.Model.ToString()),
                    RxPort = scale.RxPortNumber,
                    TxPort = scale.TxPortNumber
                });
            }
            return result.ToArray() ;
        }

        /// <summary>
        /// The REST variant adds the booth code and leaves out the model. Booth is included so its
        /// code can be read in the same query.
        /// </summary>
        public WcfScaleREST[] GetScalesREST()
        {
            var result = new List<WcfScaleREST>();
            foreach (var scale in Context.Scales.Include("Booth").Where(c => c.IsDeleted == false))
            {
                result.Add(new WcfScaleREST
                {
                    Code = scale.Code,
                    BoothCode = scale.Booth.Code,
                    Display = scale.Display,
                    Group = scale.Group,
                    IpAddress = scale.IPAddress,
                    MasterAddress = scale.MasterAddress,
                    RxPort = scale.RxPortNumber,
                    TxPort = scale.TxPortNumber
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Adds a new scale, revives a soft-deleted one with the same code, or reports Duplicate
        /// for an active one. In the first two cases the listener is started.
        /// </summary>
        public EntityChangeResult AddScale(WcfScale wcfScale)
        {
            try
            {
                var scale =Context.Scales.FirstOrDefault(c => c.Code == wcfScale.Code);

                if (scale == null)
                {
                    scale = new Scale
                    {
                        Code = wcfScale.Code,
                        Display = wcfScale.Display,
                        Group = wcfScale.Group,
                        IPAddress = wcfScale.IpAddress,
                        MasterAddress = wcfScale.MasterAddress,
                        Model = (DataContext.Enumerations.ScaleModel)Enum.Parse(typeof(DataContext.Enumerations.ScaleModel), wcfScale.Model.ToString()),
                        Brand = (DataContext.Enumerations.ScaleBrand)Enum.Parse(typeof(DataContext.Enumerations.ScaleBrand), wcfScale.Brand.ToString()),
                        RxPortNumber = ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault
                    };
                    // The transmit port is the default receive port plus the scale code. For
                    // example, a default of 3000 and a code of 5 give 3005, the port
                    // StartRecieving then listens on.
                    scale.TxPortNumber = ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault + scale.Code;

                    var booth = Context.Booths.FirstOrDefault(c => c.Code == wcfScale.BoothCode);

                    // An unknown booth code falls back to a newly added booth with code 1 and a
                    // fixed name.
                    if (booth == null)
                    {
                        booth = new Booth
                        {
                            Code = 1,
                            Name = "غرفه پیش فرض"
                        };
                        Context.Booths.Add(booth);
                        Context.SaveChanges();
                    }
                        scale.Booth = booth;
                        Context.Scales.Add(scale);
                        Context.SaveChanges();

                    // StartRecieving's result is not checked, so a port that cannot be bound still
                    // returns Success.
                    StartRecieving(scale);
                }
                else if (scale.IsDeleted)
                {
                    //apply changes and re-add recycled scale
                    scale.Code = wcfScale.Code;
                    scale.Display = wcfScale.Display;
                    scale.Group = wcfScale.Group;
                    scale.IPAddress = wcfScale.IpAddress;
                    scale.MasterAddress = wcfScale.MasterAddress;
                    scale.Model = (DataContext.Enumerations.ScaleModel)Enum.Parse(typeof(DataContext.Enumerations.ScaleModel), wcfScale.Model.ToString());
                    scale.Brand = (DataContext.Enumerations.ScaleBrand)Enum.Parse(typeof(DataContext.Enumerations.ScaleBrand), wcfScale.Brand.ToString());
                    scale.RxPortNumber = ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault;
                    scale.IsDeleted = false;
                    scale.TxPortNumber = ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault + scale.Code;

                    Context.Entry(scale).State = EntityState.Modified;
                    Context.SaveChanges();

                    StartRecieving(scale);
                }
                else
                {
                    return EntityChangeResult.Duplicate;
                }
            }
            catch (SydaRen.CommonComponents.DataAccess.EntityFrameworkWrapper.EFException e)
            {
                // Other EFException types are logged and return Failure.
                switch (e.Type)
                {
                    // A foreign-key violation maps to HasReferences, and primary or unique key
                    // violations map to Duplicate.
                    case SydaRen.CommonComponents.DataAccess.EntityFrameworkWrapper.EFException.ExceptionType.ForeignKey:
                        return EntityChangeResult.HasReferences;
                    case SydaRen.CommonComponents.DataAccess.EntityFrameworkWrapper.EFException.ExceptionType.Primary:
                    case SydaRen.CommonComponents.DataAccess.EntityFrameworkWrapper.EFException.ExceptionType.Unique:
                        return EntityChangeResult.Duplicate;
                    default:
                        Log.CreateLog(e);
                        return EntityChangeResult.Failure;
                }
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
                return EntityChangeResult.Failure;
            }
            return EntityChangeResult.Success;
        }

        public EntityChangeResult EditScale(WcfScale wcfScale)
        {
            try
            {
                // An unknown code leaves scale null; the next line then throws and the method
                // returns Failure.
                var scale = Context.Scales.FirstOrDefault(c => c.Code == wcfScale.Code);
                // Computed before the fields are overwritten, so it compares the request with the
                // stored values.
                var listenerChanged = wcfScale.IpAddress != scale.IPAddress || wcfScale.TxPort != scale.TxPortNumber || wcfScale.RxPort != scale.RxPortNumber;
                scale.Code = wcfScale.Code;
                scale.Display = wcfScale.Display;
                scale.Group = wcfScale.Group;
                scale.IPAddress = wcfScale.IpAddress;
                scale.MasterAddress = wcfScale.MasterAddress;
                scale.Model = (DataContext.Enumerations.ScaleModel)Enum.Parse(typeof(DataContext.Enumerations.ScaleModel), wcfScale.Model.ToString());
                scale.RxPortNumber = wcfScale.RxPort;
                scale.TxPortNumber = wcfScale.TxPort;
                var booth = Context.Booths.FirstOrDefault(c => c.Code == wcfScale.BoothCode);
                if (booth != null) scale.Booth = booth;
                Context.Entry(scale).State = EntityState.Modified;
                // The booth is a relationship, which only DetectChanges carries.
                Context.ChangeTracker.DetectChanges();
                Context.SaveChanges();

                // A changed address or port restarts the listener.
                if (listenerChanged)
                {
                    // StopRecieving finds the listener by Id, so the updated entity still matches
                    // the old entry. StartRecieving then binds to the new TxPortNumber.
                    StopRecieving(scale);
                    StartRecieving(scale);
                }
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
                return EntityChangeResult.Failure;
            }
            return EntityChangeResult.Success;
        }

        public EntityChangeResult DeleteScale(WcfScale wcfScale)
        {
            try
            {
                var scale = Context.Scales.FirstOrDefault(c => c.Code == wcfScale.Code);

                // StopRecieving runs after this block even for an unknown code, and its result is
                // ignored.
                if (scale != null)
                {
                    try
                    {
                        // A hard delete is tried first. When it throws, the row is reloaded and
                        // only flagged IsDeleted, which keeps it out of GetScales and
                        // StartRecieving.
                        Context.Scales.Remove(scale);
                        Context.SaveChanges();
                    }
                    catch (Exception)
                    {
                        //if there was reference for soft delete; the failed removal is undone first,
                        //so the scale keeps its booth
                        Context.Entry(scale).Reload();
                        scale.IsDeleted = true;
                        Context.Entry(scale).State = EntityState.Modified;
                        Context.SaveChanges();
                    }
                }
                //stop recieving from a scale possibly
                this.StopRecieving(scale);
            }
            catch (Exception e)
            {
                Log.CreateLog(e);
                return EntityChangeResult.Failure;
            }
            return EntityChangeResult.Success;
        }

        /// <summary>
        /// Only forces a garbage collection; nothing is closed or released explicitly here.
        /// </summary>
        public void Dispose()
        {
            GC.Collect();
        }
    }
}
