/*
 * Wraps the native Dibalscop.dll so .NET code can send item (PLU) data to networked Dibal scales
 * and interpret records read back from them. The nested structs mirror native data layouts and are
 * passed by value, in arrays, to P/Invoke entry points. ItemSend is the public send path: it
 * checks the scale list, calls ItemsSend2 and reports progress through an out message.
 * DibalscopResultToString turns integer result codes from the register calls into "code.text"
 * strings, and ManageRegister inspects a read register's kind and one flag in it. Register_HV,
 * Register_LY and LineArticle2 describe fixed-width register layouts through Field attributes.
 */
using System;
using System.Data;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ScaleComm.DibalWrapper.Languages;
using SydaRen.CommonComponents.Attributes;

namespace ScaleComm.DibalWrapper
{
    public class DibalScaleWrapper : IDisposable
    {
        #region global variables

        public const int TIMEOUT = 10;

        private const string MODEL500RANGE = "500RANGE";
        private const string MODELLSERIES = "LSERIES";
        private bool cancel;
        private bool exportContinuous;
        private IPAddress[] Addresses;

        private DataSet ds = new DataSet();
        private bool finish;
        private string PcIp = string.Empty;
        private string pathLogs = string.Empty;
        /// <summary>
        /// Holds the export worker threads; CloseThreads waits on every non-null entry and then
        /// drops the array, so it must not be replaced while threads in it are still running.
        /// </summary>
        private Thread[] oExportScaleThread;
        private int totalRegisters;

        #endregion global variables

        #region DIBALSCOP TYPES

        /// <summary>
        /// Passed by value in an array to the native send functions. C# structs default to
        /// sequential layout, so the field order here is part of the contract with Dibalscop.dll;
        /// reordering, adding or removing fields changes what the native side reads.
        /// </summary>
        public struct DibalScale
        {
            public int masterAddress; //= 00
            public string IpAddress;  //= "192.168.1.21"
            public int txPort;        //= 44118
            public int rxPort;        //= 44120
            public string model;      //= "500Range"
            public string display;    //= "DELBA88"
            public string section;   //= "DELI"
            public int group;         //= 0
            public string logsPath;

            public DibalScale(int _masterAddress, string _IpAddress, int _txPort, int _rxPort, string _model, string _display, string _section, int _group, string _logsPath)
            {
                masterAddress = _masterAddress;
                IpAddress = _IpAddress;
                txPort = _txPort;
                rxPort = _rxPort;
                model = _model;
                display = _display;
                section = _section;
                group = _group;
                logsPath = _logsPath;
            }
        }

        /// <summary>
        /// Item record for the ItemsSend entry point; it carries a subset of the fields in
        /// DibalItem2, and its field order likewise fixes the native layout.
        /// </summary>
        public struct DibalItem
        {
            public int code;
            public int directKey;
            public double price;
            public string itemName;
            public int type;
            public int section;
            public string expiryDate;
            public int alterPrice;
            public int number;
            public int priceFactor;
            public string textG;

            public DibalItem(int _code, int _directKey, double _price, string _name, int _type, int _section, string _expiryDate, int _alterPrice, int _number, int _priceFactor, string _textG)
            {
                code = _code;
                directKey = _directKey;
                price = _price;
                itemName = _name;
                type = _type;
                section = _section;
                expiryDate = _expiryDate;
                alterPrice = _alterPrice;
                number = _number;
                priceFactor = _priceFactor;
                textG = _textG;
            }
        }

        /// <summary>
        /// Item record that ItemSend passes to ItemsSend2. With default struct marshaling, the char
        /// and string fields go to native code as ANSI, so action travels as one byte and each
        /// string as a pointer to a null-terminated ANSI string.
        /// </summary>
        public struct DibalItem2
        {
            public char action;

            // Operation flag (‘A’ = Add, ‘D’ = Delete). Note the address of scale involve empty plu space
            public int code;
            // Item code

            public int directKey;
            // Direct key number.

            public double price;
            // Item unitary price

            public string itemName;
            // Item name line 1

            public string itemName2;
            // Item name line 2

            public int type;
            // PLU Type

            public int section;
            // PLU Section

            public int labelFormat;
            // Label format number.

            public int EAN13Format;
            // EAN13 format number*

            public int VATType;
            // VAT type.

            public double offerPrice;
            // Unitary offer price*

            public string expiryDate;
            // Expiry date*(DDMMYY or MMYY)

            public string extraDate;
            // Secondary date*(DDMMYY or MMYY)

            public double tare;
            // Packaging tare weight

            public string EANScanner;
            // Code associated to PLU in EAN13 scanner*.

            public int productClass;
            // Product class*

            public int productDirectNumber;
            // Product direct number*

            public int alterPrice;
            // Alternative price number*

            public string textG;
            // Item text*

            public DibalItem2(char _action, int _code, int _directKey, double _price, string _name, string _name2, int _type, int _section, int _labelFormat,
                int _EAN13Format, int _VATType, double _offerPrice, string _expiryDate, string _extraDate, double _tare, string _EANScanner, int _productClass,
                int _productDirectNumber, int _alterPrice, string _textG)
            {
                action = _action;
                code = _code;
                directKey = _directKey;
                price = _price;
                itemName = _name;
                itemName2 = _name2;
                type = _type;
                section = _section;
                labelFormat = _labelFormat;
                EAN13Format = _EAN13Format;
                VATType = _VATType;
                offerPrice = _offerPrice;
                expiryDate = _expiryDate;
                extraDate = _extraDate;
                tare = _tare;
                EANScanner = _EANScanner;
                productClass = _productClass;
                productDirectNumber = _productDirectNumber;
                alterPrice = _alterPrice;
                textG = _textG;
            }
        }

        /// <summary>
        /// Only the constructor can set sendCompleted because it is private; arrays of this struct
        /// are handed to RegistersSend together with the scale array.
        /// </summary>
        public struct DibalRegister
        {
            public string register;
            private int sendCompleted;

            public DibalRegister(string _register, int _sendCompleted)
            {
                register = _register;
                sendCompleted = _sendCompleted;
            }
        }

        public struct DibalImageStruct
        {
            public string path;
            public int type; // 0: Welcome Screen (640*480); 1: "Menú" icon (8*8); 2: Scale's main logo (15*8); 3:Scale's secondary logo (11*4)
            public int id; //1, 2, 3 or 4 [for types 1 / 3]
            public int assignPlu;

            public DibalImageStruct(string _path, int _type, int _id, int _assignPlu)
            {
                path = _path;
                type = _type;
                id = _id;
                assignPlu = _assignPlu;
            }
        }

        #endregion DIBALSCOP TYPES

        /// <summary>
        /// Only the continuous-export flag is assigned here; the other fields keep their
        /// initializers or the type defaults, and the ipAddress argument is not stored.
        /// </summary>
        public DibalScaleWrapper(string ipAddress)
        {
            exportContinuous = false;
        }

        #region Import Items Methods

        //PLU IMPORTATION
        [DllImport("Dibalscop.dll", EntryPoint = "ItemsSend")]
        private static extern string ItemsSend(DibalScale[] myScales, int numberScales, DibalItem[] myItems, int numberItems, int showWindow, int closeTime);

        /// <summary>
        /// Takes a length next to each array so that the native side knows how many elements to
        /// read; ItemSend passes the arrays' own Length values.
        /// </summary>
        [DllImport("Dibalscop.dll", EntryPoint = "ItemsSend2")]
        private static extern string ItemsSend2(DibalScale[] myScales, int numberScales, DibalItem2[] myItems, int numberItems, int showWindow, int closeTime);

        /// <summary>
        /// Sends every item to every scale in one native call. message moves from "Importing" to
        /// "Finished" or "FAIL", and the return value is the string the DLL hands back, or an empty
        /// string when nothing was sent or the call threw.
        /// </summary>
        public string ItemSend(DibalScale[] dibalScales, DibalItem2[] dibalItems, bool showWindow, int closeTime, out string message)
        {
            message = "";
            string itemSendResult = string.Empty;

            // An empty scale array ends the call before the DLL is touched. A null array is not
            // caught here, because Length is read outside the try block and throws
            // NullReferenceException.
            if (dibalScales.Length == 0)
            {
                message = "No Scale Selected";
                return itemSendResult;
            }
            else
            {
                message = "Importing";
            }

            try
            {
                // Convert.ToInt32 turns showWindow into 1 or 0 for the native int parameter;
                // closeTime is passed through unchanged.
                itemSendResult = ItemsSend2(dibalScales, dibalScales.Length, dibalItems, dibalItems.Length, Convert.ToInt32(showWindow), closeTime);
                message = "Finished";
            }
            catch (Exception)
            {
                // Any exception from the call ends here, including a DLL or entry point that
                // cannot be loaded and a null item array whose Length throws inside the try. The
                // caller then sees "FAIL" and an empty result string.
                message = "FAIL";
            }

            return itemSendResult;
        }

        #endregion Import Items Methods

        #region Export Items Methods
        ///
        /// EXPORT PLU
        ///
        [DllImport("Dibalscop.dll", EntryPoint = "DataSend")]
        private static extern string DataSend();

        /// <summary>
        /// Like DataSend, this entry point takes no arguments; whatever it needs must come from
        /// state inside the DLL.
        /// </summary>
        [DllImport("Dibalscop.dll", EntryPoint = "DataSend2")]
        private static extern string DataSend2();

        /// <summary>
        /// Same shape as the item send calls: each array travels with its element count, and
        /// showWindow is an int flag.
        /// </summary>
        [DllImport("Dibalscop.dll", EntryPoint = "RegistersSend")]
        private static extern string RegistersSend(DibalScale[] myScales, int numberScales, DibalRegister[] myRegisters, int numberRegisters, int showWindow, int closeTime);

        #endregion Export Items Methods

        #region Refactoring Dibalscop

        ///
        /// UTILS
        ///

        [DllImport("Dibalscop.dll", EntryPoint = "ReadRegister")]
        private static extern int ReadRegister(ref int serverHandle, byte[] register, string scaleIpAddress, int scalePortTx, string pcIpAddress, int pcPorRx, int timeOut, string pathLogs);

        /// <summary>
        /// Takes the handle by ref, like ReadRegister, so the caller must pass the same variable
        /// that ReadRegister filled in to cancel that read.
        /// </summary>
        [DllImport("Dibalscop.dll", EntryPoint = "CancelReadRegister")]
        private static extern int CancelReadRegister(ref int serverHandle, string pathLogs);

        ///
        /// Convert Dibalscop result on string
        ///
        private string DibalscopResultToString(int result)
        {
            try
            {
                var description = string.Empty;

                // Every mapped code is prefixed with its own number and a dot. For example, -10
                // yields "-10." followed by Messages.timeoutCon, and 2 yields "2." followed by
                // Messages.finished. Non-negative codes report read progress; negative codes are
                // errors grouped by the phase named in the comments.
                switch (result)
                {
                    //ReadRegister
                    case 0:
                        description = 0 + "." + Messages.nothing2read;
                        break;

                    case 1:
                        description = 1 + "." + Messages.readingRegister;
                        break;

                    case 2:
                        description = 2 + "." + Messages.finished;
                        break;

                    //OpenServer
                    case -1:
                        description = -1 + "." + Messages.inac_socket;
                        break;

                    case -2:
                        description = -2 + "." + Messages.scaleEndCom;
                        break;

                    case -3:
                        description = -3 + "." + Messages.socketNoCon;
                        break;

                    case -4:
                        description = -4 + "." + Messages.netError;
                        break;

                    case -5:
                        description = -5 + "." + Messages.conError;
                        break;

                    case -6:
                        description = -6 + "." + Messages.lenError;
                        break;

                    case -7:
                        description = -7 + "." + Messages.logsError;
                        break;

                    case -9:
                        description = -9 + "." + Messages.readRegError;
                        break;

                    case -10:
                        description = -10 + "." + Messages.timeoutCon;
                        break;

                    // Shares its text with -5, so only the numeric prefix tells the two connection
                    // errors apart.
                    case -11:
                        description = -11 + "." + Messages.conError;
                        break;


                    case -12:
                        description = -12 + "." + Messages.unScaleCon;
                        break;

                    //New Error
                    case -13:
                        // -7, -13, -25 and -32 all map to Messages.logsError; the prefix keeps
                        // them distinguishable in logs.
                        description = -13 + "." + Messages.logsError;
                        break;

                    case -14:
                        description = -14 + "." + Messages.scaleIPFormatError;
                        break;

                    case -15:
                        description = -15 + "." + Messages.pcIPFormatError;
                        break;

                    //CLOSURE SESSION
                    case -19:
                        description = -19 + "." + Messages.opServerError;
                        break;

                    case -21:
                        description = -21 + "." + Messages.closeSockErr;
                        break;

                    // Same text as -21; again only the number differs.
                    case -22:
                        description = -22 + "." + Messages.closeSockErr;
                        break;

                    case -23:
                        description = -23 + "." + Messages.resourceErr;
                        break;

                    case -24:
                        description = -24 + "." + Messages.pendRegErr;
                        break;

                    case -25:
                        description = -25 + "." + Messages.logsError;
                        break;

                    case -29:
                        description = -29 + "." + Messages.closeServerErr;
                        break;

                    case -30:
                        description = -30 + "." + Messages.cancelled;
                        break;

                    case -31:
                        description = -31 + "." + Messages.FINSendErr;
                        break;

                    case -32:
                        description = -32 + "." + Messages.logsError;
                        break;

                    case -39:
                        description = -39 + "." + Messages.cancellingErr;
                        break;
                }

                // Codes with no case (such as -8, -16 to -18, or any positive value above 2) fall
                // through and return an empty string, not an "unknown code" text.
                return description;
            }
            catch (Exception ex) { throw ex; }
        }

        ///
        /// UTILS
        ///

        ///
        /// RELEASE THREADS AND MEMORY
        ///

        private void CloseThreads()
        {
            try
            {
                if (oExportScaleThread != null)
                {
                    // Threads are awaited in array order, one at a time; null slots are skipped by
                    // the check in the while condition.
                    for (var i = 0; i < oExportScaleThread.Length; i++)
                    {
                        // Polls every 5 ms with no upper bound, so this blocks for as long as any
                        // listed thread keeps running; the threads are waited for, never stopped.
                        while (oExportScaleThread[i] != null && oExportScaleThread[i].IsAlive)
                        {
                            Thread.Sleep(5);
                        }
                    }
                }

                //Thread Release
                oExportScaleThread = null;
            }
            catch (Exception ex) { throw ex; }
        }

        #endregion Refactoring Dibalscop

        #region Convert Methods

        ///
        /// Convert Byte array to String
        ///

        private string ConvertByteArrayToString(byte[] msgBytes)
        {
            try
            {
                // Decodes with the ANSI code page of the calling thread's current culture (for
                // example 1252 for many Western cultures), so the same bytes can produce different
                // text under a different culture. A null array makes GetString throw
                // ArgumentNullException, which is rethrown.
                return System.Text.Encoding.GetEncoding(System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(msgBytes);
            }
            catch (Exception ex) { throw ex; }
        }

        #endregion Convert Methods

        #region Extra Methods

        /// <summary>
        /// Returns true only for an "HV" register whose flag character at offset 42 is "N"; every
        /// other kind, including recognised "LY" and "LA" ones, returns false.
        /// </summary>
        private bool ManageRegister(string register)
        {
            try
            {
                var result = false;
                // Characters 2-3 select the record kind. A register shorter than 4 characters, or an
                // "HV" one shorter than 43, throws ArgumentOutOfRangeException from Substring.
                var subregister = register.Substring(2, 2);

                switch (subregister)
                {
                    case "HV":

                        // Offset 42 is the CentQuickAnimal2 flag of Register_HV (field 14), after
                        // 42 characters of the fields before it. Only an "HV" record with "N"
                        // there returns true.
                        if (register.Substring(42, 1) == "N")
                            result = true;
                        break;

                    // "LY" and "LA" registers are recognised but leave result false, the same
                    // outcome as any unlisted kind.
                    case "LY":
                        break;

                    case "LA":
                        break;
                }

                return result;
            }
            catch (Exception ex) { throw ex; }
        }

        #endregion Extra Methods

        /// <summary>
        /// Blocks until every export thread has finished (see CloseThreads) before forcing a
        /// collection, so Dispose can take as long as the slowest running thread.
        /// </summary>
        public void Dispose()
        {
            CloseThreads();
            // Forces a full garbage collection of all generations; this affects the whole process,
            // not just this wrapper's objects.
            GC.Collect();
        }
    }

    /// <summary>
    /// Fixed-width layout of an "HV" register. Each Field attribute gives an index and a width, and
    /// the fields sit one after another in index order. Widths sum to 130 characters, so a full
    /// record is 130 characters long, and Key, at offset 2, holds the two characters that
    /// ManageRegister switches on.
    /// </summary>
    public class Register_HV
    {
        #region Register Struct

        [Field(0, 2)]
        public string Initializer { get; set; }

        [Field(1, 2)]
        public string Key { get; set; }

        [Field(2, 2)]
        public string Group { get; set; }

        [Field(3, 1)]
        public string Key2 { get; set; }

        [Field(4, 6)]
        public string TicketNumber { get; set; }

        [Field(5, 5)]
        public string ClientKey { get; set; }

        [Field(6, 2)]
        public string IMF { get; set; }

        [Field(7, 2)]
        public string NumberOfMessage { get; set; }

        [Field(8, 1)]
        public string SignofTotalAmounts { get; set; }

        [Field(9, 9)]
        public string TotalAmount { get; set; }

        [Field(10, 5)]
        public string Seller { get; set; }

        [Field(11, 2)]
        public string PercentTotalDiscount { get; set; }

        [Field(12, 1)]
        public string SignOfRounding { get; set; }

        [Field(13, 2)]
        public string Rounding { get; set; }

        /// <summary>
        /// This single character sits at offset 42, the position ManageRegister compares against
        /// "N".
        /// </summary>
        [Field(14, 1)]
        public string CentQuickAnimal2 { get; set; }

        /// <summary>
        /// Offset 43, directly after the flag at 42; the two single-character fields together take
        /// offsets 42 and 43.
        /// </summary>
        [Field(15, 1)]
        public string CentQuickAnimal1 { get; set; }

        /// <summary>
        /// Starts at offset 44: 43 characters for fields 0 to 14, plus 1 for field 15.
        /// </summary>
        [Field(16, 6)]
        public string ItemCode { get; set; }

        [Field(17, 6)]
        public string Weight { get; set; }

        [Field(18, 1)]
        public string Sign { get; set; }

        /// <summary>
        /// Offset 57: ItemCode (44, width 6), Weight (50, width 6) and Sign (56, width 1) come
        /// before it.
        /// </summary>
        [Field(19, 9)]
        public string Amount { get; set; }

        [Field(20, 7)]
        public string Price { get; set; }

        [Field(21, 1)]
        public string OperationKind { get; set; }

        [Field(22, 4)]
        public string VATKind { get; set; }

        [Field(23, 2)]
        public string DiscountPercent { get; set; }

        [Field(24, 2)]
        public string LinkOfTheAnimal1 { get; set; }

        /// <summary>
        /// Occupies offsets 82 to 119; DateAndTime then takes the last 10 characters, 120 to 129.
        /// </summary>
        [Field(25, 38)]
        public string LineArticle2 { get; set; }

        [Field(26, 10)]
        public string DateAndTime { get; set; }

        #endregion Register Struct
    }

    /// <summary>
    /// Same widths and offsets as Register_HV; field 6 is named NumberOfSection instead of IMF, and
    /// the final field is DateTimeString. The 130-character layout is otherwise identical.
    /// </summary>
    public class Register_LY
    {
        #region Register Struct

        [Field(0, 2)]
        public string Initializer { get; set; }

        [Field(1, 2)]
        public string Key { get; set; }

        [Field(2, 2)]
        public string Group { get; set; }

        [Field(3, 1)]
        public string Key2 { get; set; }

        [Field(4, 6)]
        public string TicketNumber { get; set; }

        [Field(5, 5)]
        public string ClientKey { get; set; }

        /// <summary>
        /// Same position and width as IMF in Register_HV (offset 18, width 2).
        /// </summary>
        [Field(6, 2)]
        public string NumberOfSection { get; set; }

        [Field(7, 2)]
        public string NumberOfMessage { get; set; }

        [Field(8, 1)]
        public string SignofTotalAmounts { get; set; }

        [Field(9, 9)]
        public string TotalAmount { get; set; }

        [Field(10, 5)]
        public string Seller { get; set; }

        [Field(11, 2)]
        public string PercentTotalDiscount { get; set; }

        [Field(12, 1)]
        public string SignOfRounding { get; set; }

        [Field(13, 2)]
        public string Rounding { get; set; }

        [Field(14, 1)]
        public string CentQuickAnimal2 { get; set; }

        [Field(15, 1)]
        public string CentQuickAnimal1 { get; set; }

        [Field(16, 6)]
        public string ItemCode { get; set; }

        [Field(17, 6)]
        public string Weight { get; set; }

        [Field(18, 1)]
        public string Sign { get; set; }

        [Field(19, 9)]
        public string Amount { get; set; }

        [Field(20, 7)]
        public string Price { get; set; }

        [Field(21, 1)]
        public string OperationKind { get; set; }

        [Field(22, 4)]
        public string VATKind { get; set; }

        [Field(23, 2)]
        public string DiscountPercent { get; set; }

        [Field(24, 2)]
        public string LinkOfTheAnimal1 { get; set; }

        [Field(25, 38)]
        public string LineArticle2 { get; set; }

        [Field(26, 10)]
        public string DateTimeString { get; set; }

        #endregion Register Struct

        /// <summary>
        /// Carries no Field attribute, so it is not one of the fixed-width columns; it holds a
        /// separately built LineArticle2 object.
        /// </summary>
        public LineArticle2 Article2 { get; set; }
    }

    /// <summary>
    /// Sub-layout with widths 6, 6, 10, 7 and 6 (35 characters in total). Its indices start at 1,
    /// whereas the register classes start at 0.
    /// </summary>
    public class LineArticle2
    {
        [Field(1, 6)]
        public string ItemCode { get; set; }

        [Field(2, 6)]
        public string Weight { get; set; }

        /// <summary>
        /// Ten characters wide, unlike the 9-character Amount in the register classes.
        /// </summary>
        [Field(3, 10)]
        public string Amount { get; set; }

        [Field(4, 7)]
        public string Price { get; set; }

        [Field(5, 6)]
        public string Undefined { get; set; }
    }
}
