/*
 * Exposes booth and scale management, single-item sync and sales retrieval over HTTP, each
 * operation twice: once answering in XML under /XML and once in JSON under /JSON, with the same
 * parameters. Every operation, including adds, edits and removals, is an HTTP GET whose inputs
 * come from the query string. WCF binds each template variable to the method parameter of the same
 * name regardless of case and converts it to the parameter type.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using ScaleComm.WcfService.Contracts.Entities;
using ScaleComm.WcfService.Contracts.Enumerations;

namespace ScaleComm.WcfService
{
    [ServiceContract]
    public interface IScaleCommRESTService 
    {
        #region Booth

        /// <summary>
        /// Both formats return the same WcfBooth array type, so a change to its shape changes both
        /// responses.
        /// </summary>
        [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/GetBooth")]
            WcfBooth[] GetBoothXML();
            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/GetBooth")]
            WcfBooth[] GetBoothJSON();
            /// <summary>
            /// A query parameter left out of the URL arrives as the type's default, 0 for code and
            /// null for name, so the implementation sees those values.
            /// </summary>
            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/AddBooth?code={code}&name={name}")]
            EntityChangeResult AddBoothXML(int code, string name);
            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/AddBooth?code={code}&name={name}")]
            EntityChangeResult AddBoothJSON(int code, string name);

            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/EditBooth?code={code}&name={name}")]
            EntityChangeResult EditBoothXML(int code, string name);
            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/EditBooth?code={code}&name={name}")]
            EntityChangeResult EditBoothJSON(int code, string name);

            /// <summary>
            /// Clients call the DeleteBooth path; the method names behind the XML and JSON forms
            /// differ from it and from each other.
            /// </summary>
            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/DeleteBooth?code={code}")]
            EntityChangeResult RemoveBoothXML(int code );
            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/DeleteBooth?code={code}")]
            EntityChangeResult RevmoveBoothJSON(int code );

        #endregion

        #region Scale

        /// <summary>
        /// Scales are returned as WcfScaleREST, a separate type from the WcfScale used by the other
        /// service contract.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/GetScale")]
        WcfScaleREST[] GetScaleXML();
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/GetScale")]
        WcfScaleREST[] GetScaleJSON();

        /// <summary>
        /// The template's lowercase boothcode fills the boothCode parameter; a value that doesn't
        /// convert to int fails the request before the method runs.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/AddScale?code={code}&ip={ip}&boothcode={boothcode}")]
        EntityChangeResult AddScaleXML(int code, string ip, int boothCode);
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/AddScale?code={code}&ip={ip}&boothcode={boothcode}")]
        EntityChangeResult AddScaleJSON(int code, string ip, int boothCode);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/EditScale?code={code}&ip={ip}&boothcode={boothcode}")]
        EntityChangeResult EditScaleXML(int code, string ip, int boothCode);
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/EditScale?code={code}&ip={ip}&boothcode={boothcode}")]
        EntityChangeResult EditScaleJSON(int code, string ip, int boothCode );

        /// <summary>
        /// Scale removal uses the RemoveScale path, unlike DeleteBooth for booths.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/RemoveScale?code={code}")]
        EntityChangeResult RemoveScaleXML(int code );
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/RemoveScale?code={code}")]
        EntityChangeResult RemoveScaleJSON(int code);

        #endregion

        #region Items Send

        /// <summary>
        /// itemcode, directkey and price bind to itemCode, directKey and Price by case-insensitive
        /// name; price is converted to double.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat=WebMessageFormat.Xml
            ,UriTemplate = "/XML/SyncItemScale?scaleCode={scaleCode}&itemcode={itemcode}&directkey={directkey}&price={price}&itemName={itemName}")]
        ItemSyncResult SyncItemScaleXML(int scaleCode, int itemCode, int directKey, double Price, string itemName);
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json
            , UriTemplate = "/JSON/SyncItemScale?scaleCode={scaleCode}&itemcode={itemcode}&directkey={directkey}&price={price}&itemName={itemName}")]
        ItemSyncResult SyncItemScaleJSON(int scaleCode, int itemCode, int directKey, double Price, string itemName );

        #endregion

        #region Sales Recieve

        /// <summary>
        /// Clients must use the path segment ReceieveSales exactly as spelled here; barcode binds
        /// to barCode.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat=WebMessageFormat.Xml, UriTemplate="/XML/ReceieveSales?barcode={barcode}")]
        WcfSalesReceipt ReceiveSalesXML(string barCode );
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/ReceieveSales?barcode={barcode}")]
        WcfSalesReceipt ReceiveSalesJSON(string barCode);

        /// <summary>
        /// Start and end dates arrive as plain strings, so no date format is checked when the
        /// request is bound.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "/XML/ReceiveSingleItemSales?scalecode={scalecode}&startdate={startdate}&enddate={enddate}")]
        WcfSingleItemReceipt[] ReceiveSingleItemSalesXML(int scaleCode, string startDate, string endDate);
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/JSON/ReceiveSingleItemSales?scalecode={scalecode}&startdate={startdate}&enddate={enddate}")]
        WcfSingleItemReceipt[] ReceiveSingleItemSalesJSON(int scaleCode, string startDate, string endDate);

        #endregion
	}
}
