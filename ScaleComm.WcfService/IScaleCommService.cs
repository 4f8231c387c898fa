/*
 * Defines the service operations for pushing items to scales, retrieving sales receipts, managing
 * booths and scales, and reading or changing service configuration. Requests and results are
 * data-contract types and the enums from Contracts.Enumerations.
 */
using ScaleComm.WcfService.Contracts.Entities;
using ScaleComm.WcfService.Contracts.Enumerations;
using System;
using System.ServiceModel;
using ScaleComm.WcfService.Business;


namespace ScaleComm.WcfService
{
    [ServiceContract]
    public interface IScaleCommService
    {
        /// <summary>
        /// Items can be targeted by scale objects, scale codes or booth codes; each variant reports
        /// an ItemSyncResult.
        /// </summary>
        [OperationContract]
        ItemSyncResult SyncScaleItems(WcfScale[] Scales, WcfItem[] Items);
        [OperationContract]
        ItemSyncResult SyncItemsByScaleCode(int[] ScaleCods, WcfItem[] Items);
        [OperationContract]
        ItemSyncResult SyncItemsByBoothCode(int[] BoothCodes, WcfItem[] Items);
        /// <summary>
        /// Without OperationContract this method is not exposed as a service operation, though
        /// implementers must still provide it.
        /// </summary>
        ItemSyncResult SyncItems(WcfItem[] Items);

        [OperationContract]
        WcfSalesReceipt RecieveSaleReceipts(string ReceiptBarCode);
        [OperationContract]
        WcfSalesReceipt RecieveLastReceipts(int numberOfReceipts);
        /// <summary>
        /// Time-range queries return arrays, while the barcode and last-receipts calls return a
        /// single receipt.
        /// </summary>
        [OperationContract]
        WcfSalesReceipt[] RecieveSaleReceiptsByTime(DateTime salesTimeFrom, DateTime salesTimeTo);
        [OperationContract]
        WcfSalesReceipt[] RecieveSaleReceiptsByTimeAndScale(DateTime salesTimeFrom, DateTime salesTimeTo, int[] scaleCodes);

        [OperationContract]
        bool StartRecieve();
        #region Booth
        [OperationContract]
        WcfBooth[] GetBooth();
        [OperationContract]
        EntityChangeResult AddBooth(WcfBooth entity);
        [OperationContract]
        EntityChangeResult EditBooth(WcfBooth entity);
        /// <summary>
        /// Deletion takes the whole entity, not just its code as the REST delete does.
        /// </summary>
        [OperationContract]
        EntityChangeResult DeleteBooth(WcfBooth entity);
        #endregion

        #region Scale
        [OperationContract]
        WcfScale[] GetScale();
        [OperationContract]
        WcfScale[] GetScaleByBooth(int boothCode);
        [OperationContract]
        EntityChangeResult AddScale(WcfScale entity);
        [OperationContract]
        EntityChangeResult EditScale(WcfScale entity);
        [OperationContract]
        EntityChangeResult DeleteScale(WcfScale entity);
        #endregion

        #region Service Configuration

        [OperationContract]
        WcfConfiguration GetConfuguration();
        [OperationContract]
        ConfigurationChangeResult SetConfiguration(WcfConfiguration configuration);

        #endregion
    }
}
