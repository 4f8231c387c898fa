/*
 * Exposes the SOAP operations, each of which opens its own Sales instance in a using block, calls
 * it, and disposes it before returning, so the class keeps no state between calls. The three
 * selector operations find the target scales in one Sales scope and then hand off to
 * SyncScaleItems. SyncScaleItems saves the items to the database, sends them to the scales, and
 * then records a Sent or Queued status for the batch. The receipt and settings operations pass
 * their arguments straight through to Sales, and the booth and scale operations wrap the add, edit
 * and delete calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ScaleComm.WcfService.Contracts.Entities;
using ScaleComm.WcfService.Contracts.Enumerations;
using ScaleComm.WcfService.Business;
using ScaleComm.WcfService.RESTConverters;

namespace ScaleComm.WcfService
{
    /// <summary>
    /// The SOAP service. Structure operations catch exceptions and return Failure, while the sync,
    /// receipt and settings operations let exceptions propagate to the caller.
    /// </summary>
    public class ScaleCommService : IScaleCommService
    {
        #region Scale Services
        /// <summary>
        /// The database is updated before anything is sent, so items are kept even when sending
        /// fails. The send status is then recorded for every scale and item pair.
        /// </summary>
        public ItemSyncResult SyncScaleItems(WcfScale[] scales, WcfItem[] items)
        {
            // The result object is created up front, so callers never get null from this method.
            // Status is set on every branch, while Messages is set only on the two failure
            // branches and is otherwise left at its default.
            ItemSyncResult retVal = new ItemSyncResult();
            using (Sales sl = new Sales())
            {
                // When this returns false nothing is sent and no send status is written, because
                // SendToScale and UpdateScaleItemStatus are reached only inside the true branch.
                bool dbRslt = sl.SyncScaleItem(scales, items);

                if (dbRslt)
                {
                    string sendResult;
                    string extraMessage = "";

                    //Send Items
                    sendResult = sl.SendToScale(scales, items, out extraMessage);

                    // Only the exact string "OK" counts as success; any other text marks the whole
                    // batch as Failure.
                    if (sendResult == "OK")
                    {
                        //Send was success
                        sl.UpdateScaleItemStatus(scales, items, ScaleComm.DataContext.Enumerations.SendStatus.Sent);
                        retVal.Status = ItemSyncStatus.Success;
                    }
                    else
                    {
                        //Send Was not success
                        sl.UpdateScaleItemStatus(scales, items, ScaleComm.DataContext.Enumerations.SendStatus.Queued);
                        // This fixed text is the only message returned; the extraMessage produced
                        // by SendToScale is not copied into the result.
                        retVal.Messages = new string[] { 
                                "بعضی کالا هافرستاده نشدند و در صف ارسال مجدد قرار گرفنتد "
                            };
                        // Failure here does not mean nothing was stored: the items were already
                        // saved and marked Queued, so a caller that retries would save them again.
                        retVal.Status = ItemSyncStatus.Failure;
                    }

                }
                else
                {
                    //Database operation was not successful
                    retVal.Messages = new string[] { 
                                "خطا در ارتباط با پایگاه داده"
                            };
                    // Only this branch reports a database failure, and no status update runs here
                    // because nothing was sent.
                    retVal.Status = ItemSyncStatus.Failure;
                }
            }
            return retVal;
        }

        /// <summary>
        /// The scale lookup runs in its own Sales scope, which is disposed before syncing opens
        /// another one.
        /// </summary>
        public ItemSyncResult SyncItemsByScaleCode(int[] scaleCodes, WcfItem[] items)
        {
            List<WcfScale> scales = new List<WcfScale>();
            using (Sales sl = new Sales())
            {
                scales = sl.GetWcfScales(scaleCodes).ToList();
            }
            // ToList runs inside the using block, so the lookup is fully enumerated before Sales
            // is disposed; ToArray then copies the finished list for the sync call.
            return SyncScaleItems(scales.ToArray(), items);
        }

        /// <summary>
        /// This follows the same two-scope pattern as SyncItemsByScaleCode, except that Sales turns
        /// the booth codes into the scales that belong to those booths.
        /// </summary>
        public ItemSyncResult SyncItemsByBoothCode(int[] boothCodes, WcfItem[] items)
        {
            List<WcfScale> scales = new List<WcfScale>();
            using (Sales sl = new Sales())
            {
                scales = sl.GetWcfScalesByBooth(boothCodes).ToList();
            }
            return SyncScaleItems(scales.ToArray(), items);
        }

        public ItemSyncResult SyncItems(WcfItem[] items)
        {
            List<WcfScale> scales = new List<WcfScale>();
            using (Sales sl = new Sales())
            {
                // Passing null asks for all scales, so every item is sent to every scale.
                scales = sl.GetWcfScales(null).ToList();
            }
            return SyncScaleItems(scales.ToArray(), items);
        }

        /// <summary>
        /// This passes the bar code through unchanged. Any exception from the lookup reaches the
        /// caller, because there is no try block here.
        /// </summary>
        public WcfSalesReceipt RecieveSaleReceipts(string ReceiptBarCode)
        {
            WcfSalesReceipt retVal = null;
            using (Sales sl = new Sales())
            {

                retVal = sl.RecieveSaleReceipts(ReceiptBarCode);

            }
            return retVal;

        }

        /// <summary>
        /// The count goes to Sales as given; zero or negative values are not checked here.
        /// </summary>
        public WcfSalesReceipt RecieveLastReceipts(int numberOfReceipts)
        {
            WcfSalesReceipt retVal = null;
            using (Sales sl = new Sales())
            {
                retVal = sl.RecieveLastReceipts(numberOfReceipts);
            }
            return retVal;
        }

        /// <summary>
        /// The bounds are used exactly as given. Unlike the REST ReceiveSalesByDate, nothing widens
        /// them to the start or end of a day, so a caller who wants whole days must supply those
        /// times.
        /// </summary>
        public WcfSalesReceipt[] RecieveSaleReceiptsByTime(DateTime salesTimeFrom, DateTime salesTimeTo)
        {
            WcfSalesReceipt[] retVal = null;
            using (Sales sl = new Sales())
            {

                retVal = sl.RecieveSaleReceipts(salesTimeFrom, salesTimeTo);

            }

            return retVal;
        }

        public WcfSalesReceipt[] RecieveSaleReceiptsByTimeAndScale(DateTime salesTimeFrom, DateTime salesTimeTo, int[] scaleCodes)
        {
            WcfSalesReceipt[] retVal = null;
            using (Sales sl = new Sales())
            {
                // A null or empty scale list falls back to every receipt in the time range, not to
                // no receipts.
                if (scaleCodes == null || scaleCodes.Length == 0)
                {
                    retVal = sl.RecieveSaleReceipts(salesTimeFrom, salesTimeTo);
                }
                else
                {
                    // For example, scaleCodes {3, 5} takes this per-scale query, while an empty
                    // array takes the range-only call above.
                    retVal = sl.RecieveSaleReceiptsByScale(salesTimeFrom, salesTimeTo, scaleCodes);
                }
            }
            return retVal;
        }
        #endregion

        #region Structure Services
        /// <summary>
        /// Unlike the add, edit and delete operations, this read has no try block, so a Sales
        /// exception reaches the caller.
        /// </summary>
        public WcfBooth[] GetBooth()
        {
            WcfBooth[] retVal = null;
            using (Sales sl = new Sales())
            {
                retVal = sl.GetBooth();
            }
            return retVal;
        }

        public EntityChangeResult AddBooth(WcfBooth entity)
        {
            // Failure is only a placeholder, since the assignment inside the using block replaces
            // it whenever Sales returns normally.
            EntityChangeResult retVal = EntityChangeResult.Failure;
            try
            {
                using (Sales sl = new Sales())
                {
                    retVal = sl.AddBooth(entity);
                }
            }
            catch (Exception ex)
            {
                 // Any exception becomes Failure and its details are dropped.
                 return EntityChangeResult.Failure;
            }
            return retVal;
        }

        public EntityChangeResult EditBooth(WcfBooth entity)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            try
            {
                using (Sales sl = new Sales())
                {
                    retVal = sl.EditBooth(entity);
                }
            }
            catch (Exception ex)
            {
                return EntityChangeResult.Failure; 
            }
            return retVal;

        }

        public EntityChangeResult DeleteBooth(WcfBooth entity)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            try
            {
                using (Sales sl = new Sales())
                {
                    retVal = sl.DeleteBooth(entity);
                }
            }
            catch (Exception ex)
            {
                return EntityChangeResult.Failure; 
            }
            
            return retVal;
            
        }

        public WcfScale[] GetScale()
        {
            WcfScale[] retVal = null;
            using (Sales sl = new Sales())
            {
                retVal = sl.GetScales();
            }
            return retVal;
        }

        /// <summary>
        /// The single booth code is wrapped in a one-element array so that the multi-booth lookup
        /// can be reused; the result may hold several scales.
        /// </summary>
        public WcfScale[] GetScaleByBooth(int boothCode)
        {
            WcfScale[] retVal = null;
            using (Sales sl = new Sales())
            {
                retVal = sl.GetWcfScalesByBooth(new int[] { boothCode });
            }
            return retVal;
        }

        public EntityChangeResult AddScale(WcfScale entity)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            try
            {
                using (Sales sl = new Sales())
                {
                    retVal = sl.AddScale(entity);
                }
            }
            catch (Exception ex)
            {
                return EntityChangeResult.Failure; 
            }
            return retVal;
        }

        /// <summary>
        /// The entity goes to Sales as received, so RxPort comes from the caller. The REST
        /// EditScale instead sets RxPort to the configured default.
        /// </summary>
        public EntityChangeResult EditScale(WcfScale entity)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            try
            {
                using (Sales sl = new Sales())
                {
                    retVal = sl.EditScale(entity);
                }
            }
            catch (Exception ex)
            {
                return EntityChangeResult.Failure; 
            }
            return retVal;
        }

        public EntityChangeResult DeleteScale(WcfScale entity)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            try
            {
                using (Sales sl = new Sales())
                {
                    retVal = sl.DeleteScale(entity);
                }
            }
            catch (Exception ex)
            {
                return EntityChangeResult.Failure;
            }
            return retVal;
        }
        #endregion


        #region Settings Services
        /// <summary>
        /// The misspelled name has to match the IScaleCommService member it implements, so renaming
        /// it breaks the contract.
        /// </summary>
        public WcfConfiguration GetConfuguration()
        {
            WcfConfiguration retVal = null;
            using (Sales sl = new Sales())
            {
                // Fetches the configuration with an empty key.
                retVal = sl.GetConfiguration("");
            }
            return retVal;


        }

        /// <summary>
        /// There is no try block here, so an exception from Sales propagates instead of being
        /// turned into Failure.
        /// </summary>
        public ConfigurationChangeResult SetConfiguration(WcfConfiguration configuration)
        {
            ConfigurationChangeResult retVal = ConfigurationChangeResult.Failure;
            using (Sales sl = new Sales())
            {
                retVal = sl.SetConfiguration(configuration);
            }
            return retVal;


        }
        #endregion

        /// <summary>
        /// Always returns true; it reports no result from StartRecieving.
        /// </summary>
        public bool StartRecieve()
        {
            // Sales is disposed as soon as StartRecieving returns. If StartRecieving throws, the
            // exception propagates, so a true result only shows that the call completed.
            using (Sales sl = new Sales())
            {
                sl.StartRecieving();
            }
            return true;
        }
    }
}
