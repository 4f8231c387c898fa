/*
 * Exposes booth, scale, item-sync and sales operations over REST. Each operation is an XML and
 * JSON endpoint pair that forwards to one shared implementation method. Each implementation
 * creates a Sales business object in a using block, makes one call on it, and returns that call's
 * result after the object is disposed, so no state carries over between requests. Entities are
 * built here from the request parameters, and the two date strings of the range query are
 * converted to DateTime before the lookup.
 */
using ScaleComm.DataContext;
using ScaleComm.WcfService.Business;
using ScaleComm.WcfService.Contracts.Entities;
using ScaleComm.WcfService.Contracts.Enumerations;
using System;
using SydaRen.CommonComponents.Helpers;

namespace ScaleComm.WcfService
{
    /// <summary>
    /// The class has no fields, so all per-request state lives in that request's own Sales
    /// instance.
    /// </summary>
    public class ScaleCommRESTService : IScaleCommRESTService
    {
        public WcfBooth[] GetBoothXML()
        {
            return GetBooth();
        }

        public WcfBooth[] GetBoothJSON()
        {
            return GetBooth();
        }

        public WcfBooth[] GetBooth()
        {
            WcfBooth[] retVal = null;
            // The result is captured inside the using block and returned after it, so Sales is
            // disposed on every path, including when the call throws.
            using (Sales sl = new Sales())
            {
                retVal = sl.GetBooth();
            }
            return retVal;
        }

        public EntityChangeResult AddBoothXML(int code, string name)
        {
            return AddBooth(code, name);
        }

        public EntityChangeResult AddBoothJSON(int code, string name)
        {
            return AddBooth(code, name);
        }

        public EntityChangeResult AddBooth(int code, string name)
        {
            // The initial Success is always replaced by the Sales result or lost to an exception;
            // it only gives the variable a definite value.
            EntityChangeResult retVal = EntityChangeResult.Success;
            using (Sales sl = new Sales())
            {
                retVal = sl.AddBooth(new WcfBooth() { Code = code, Name = name });
            }
            return retVal;
        }

        public EntityChangeResult EditBoothXML(int code, string name)
        {
            return EditBooth(code, name);
        }

        public EntityChangeResult EditBoothJSON(int code, string name)
        {
            return EditBooth(code, name);
        }

        public EntityChangeResult EditBooth(int code, string name)
        {
            EntityChangeResult retVal = EntityChangeResult.Success;
            using (Sales sl = new Sales())
            {
                retVal = sl.EditBooth(new WcfBooth() { Code = code, Name = name });
            }
            return retVal;
        }

        public EntityChangeResult RemoveBoothXML(int code)
        {
            return RemoveBooth(code);
        }

        /// <summary>
        /// The name must match the IScaleCommRESTService member it implements. Like the XML
        /// variant, it forwards to RemoveBooth.
        /// </summary>
        public EntityChangeResult RevmoveBoothJSON(int code)
        {
            return RemoveBooth(code);
        }

        public EntityChangeResult RemoveBooth(int code)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            using (Sales sl = new Sales())
            {
                // Only Code is set on the booth passed for deletion, so Name stays null.
                retVal = sl.DeleteBooth(new WcfBooth() { Code = code });
            }
            return retVal;
        }

        /// <summary>
        /// Both scale list endpoints return the WcfScaleREST shape from GetScalesREST, not the
        /// WcfScale array that GetScale gives.
        /// </summary>
        public WcfScaleREST[] GetScaleXML()
        {
            return GetScaleREST();
        }

        public WcfScaleREST[] GetScaleJSON()
        {
            return GetScaleREST();
        }

        /// <summary>
        /// Returns WcfScale entries from Sales.GetScales, a different shape from the one the XML
        /// and JSON endpoints return.
        /// </summary>
        public WcfScale[] GetScale()
        {
            WcfScale[] retVal = null;
            using (Sales sl = new Sales())
            {
                retVal = sl.GetScales();
            }
            return retVal;
        }

        public WcfScaleREST[] GetScaleREST()
        {
            WcfScaleREST[] retVal = null;
            using (Sales sl = new Sales())
            {
                retVal = sl.GetScalesREST();
            }
            return retVal;
        }

        public EntityChangeResult AddScaleXML(int code, string ip, int boothCode)
        {
            return AddScale(code, ip, boothCode);
        }

        public EntityChangeResult AddScaleJSON(int code, string ip, int boothCode)
        {
            return AddScale(code, ip, boothCode);
        }

        public EntityChangeResult AddScale(int code, string ip, int boothCode)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            using (Sales sl = new Sales())
            {
                // RxPort is left unset here, while EditScale fills it from the configured default.
                retVal = sl.AddScale(new WcfScale() { Code = code, IpAddress = ip, BoothCode = boothCode });
            }
            return retVal;
        }

        public EntityChangeResult EditScaleXML(int code, string ip, int boothCode)
        {
            return EditScale(code, ip, boothCode);
        }

        public EntityChangeResult EditScaleJSON(int code, string ip, int boothCode)
        {
            return EditScale(code, ip, boothCode);            
        }

        public EntityChangeResult EditScale(int code, string ip, int boothCode)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            using (Sales sl = new Sales())
            {
                // RxPort comes from ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault,
                // not from the caller, so an edit request cannot choose the receive port.
                retVal = sl.EditScale(new WcfScale() { Code = code, IpAddress = ip, BoothCode = boothCode, RxPort = ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault });
            }
            return retVal;
        }

        public EntityChangeResult RemoveScaleXML(int code)
        {
            return DeleteScale(code);
        }

        public EntityChangeResult RemoveScaleJSON(int code)
        {
            return DeleteScale(code);
        }

        /// <summary>
        /// Unlike the other shared implementations this one is private, so only the two Remove
        /// endpoints reach it.
        /// </summary>
        private EntityChangeResult DeleteScale(int code)
        {
            EntityChangeResult retVal = EntityChangeResult.Failure;
            using (Sales sl = new Sales())
            {
                retVal = sl.DeleteScale(new WcfScale() { Code = code });
            }
            return retVal;
        }

        public ItemSyncResult SyncItemScaleXML(int scaleCode, int itemCode, int directKey, double price, string itemName)
        {
            return SyncItemScale(scaleCode, itemCode, directKey, price, itemName);
        }

        public ItemSyncResult SyncItemScaleJSON(int scaleCode, int itemCode, int directKey, double price, string itemName)
        {
            return SyncItemScale(scaleCode, itemCode, directKey, price, itemName);
        }

        public ItemSyncResult SyncItemScale(int scaleCode, int itemCode, int directKey, double price, string itemName)
        {
            ItemSyncResult sr = null;
            using (Sales sl = new Sales())
            {
                // Only Code, DirectKey, Price and ItemName are set. Action, Type and every other
                // member keep their CLR defaults, not the values named in DefaultValue attributes.
                sr = sl.SyncScaleItems(scaleCode, new WcfItem()
                {
                    Code = itemCode,
                    DirectKey = directKey,
                    Price = price,
                    ItemName = itemName
                });
            }
            return sr;
        }

        public WcfSalesReceipt ReceiveSalesXML(string barCode)
        {
            return ReceiveSales(barCode);
        }

        public WcfSalesReceipt ReceiveSalesJSON(string barCode)
        {
            return ReceiveSales(barCode);
        }

        public WcfSalesReceipt ReceiveSales(string barCode)
        {
            WcfSalesReceipt receipt = null;
            using (Sales sl = new Sales())
            {
                // The barcode string is passed to Sales unchanged; this method does no parsing or
                // validation.
                receipt = sl.RecieveSaleReceipts(barCode);
            }

            return receipt;
        }

        public WcfSingleItemReceipt[] ReceiveSingleItemSalesXML(int scaleCode, string startDate, string endDate)
        {
            return ReceiveSalesByDate(scaleCode, startDate, endDate);
        }

        public WcfSingleItemReceipt[] ReceiveSingleItemSalesJSON(int scaleCode, string startDate, string endDate)
        {
            return ReceiveSalesByDate(scaleCode, startDate, endDate);
        }

        public WcfSingleItemReceipt[] ReceiveSalesByDate(int scaleCode, string startDate, string endDate)
        {
            WcfSingleItemReceipt[] rep = null;

            // Both strings are converted before Sales is created, so a conversion failure surfaces
            // before any data access. The start date takes TimeOfDay.Start and the end date
            // TimeOfDay.End.
            DateTime receiptStart = startDate.ToDateTime(SydaRen.CommonComponents.Helpers.DateTimeHelpers.TimeOfDay.Start);
            DateTime receiptEnd = endDate.ToDateTime(SydaRen.CommonComponents.Helpers.DateTimeHelpers.TimeOfDay.End);

            using (Sales sl = new Sales())
            {
               // The scale code and the two converted bounds go to Sales as given; the null
               // initial value is always replaced or lost to an exception.
               rep= sl.ReceiveSingleItemReceipts(scaleCode, receiptStart, receiptEnd);
            }
            return rep;
        }
    }
}
