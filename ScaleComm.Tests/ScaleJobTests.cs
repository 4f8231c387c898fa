/*
 * Drives the started service the way scales would see it. Items are synced over REST and SOAP to
 * scales that are or are not listening, and queued sends are retried by the resend timer or by
 * direct calls. The ping timer and StartRecieve are checked, and scale tickets are sent over TCP
 * and read back as receipts. Each scale sits at the loopback address 127.0.0.<code> and, as the
 * tests show, on port 3000 plus its code, so a test can play the scale from that address.
 * ReceiveTickets sends all tickets once through the Received field, and the receipt facts share
 * what it stored; each calls Received.Value first, so their order does not matter. Booth, scale
 * and item codes differ from test to test because all tests share one database through the Service
 * collection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ScaleComm.DataContext;
using ScaleComm.DataContext.Enumerations;
using ScaleComm.WcfService.Business;
using ScaleComm.WcfService.Contracts.Entities;
using ScaleComm.WcfService.Contracts.Enumerations;
using Xunit;

namespace ScaleComm.Tests
{
    /// <summary>The jobs that talk to scales: item sync, receiving, receipts, StartRecieve, timers.</summary>
    [Collection("Service")]
    public class ScaleJobTests
    {
        /// <summary>
        /// Lazy runs ReceiveTickets on first use only. The several facts that query its receipts
        /// therefore trigger the sending once and then all read the same stored data.
        /// </summary>
        private static readonly Lazy<bool> Received = new Lazy<bool>(ReceiveTickets);
        private readonly ServiceFixture service;

        public ScaleJobTests(ServiceFixture service) => this.service = service;

        /// <summary>
        /// The scale's address is built from its code, which lets a ScalePort or a TcpClient bound
        /// to 127.0.0.&lt;code&gt; stand for that scale. "1" is the REST answer for a scale added.
        /// </summary>
        private static void AddScale(int booth, int code)
        {
            ServiceFixture.Rest($"JSON/AddBooth?code={booth}&name=Booth{booth}");
            Assert.Equal("1", ServiceFixture.Rest($"JSON/AddScale?code={code}&ip=127.0.0.{code}&boothcode={booth}"));
        }

        /// <summary>
        /// First throws if the scale has no row for that item, so each call here also asserts that
        /// the row exists.
        /// </summary>
        private static SendStatus StatusOf(int scale, int item) => ServiceFixture.Db(db =>
            db.ScaleItems.Where(s => s.Scale.Code == scale && s.Item.Code == item).Select(s => s.SendStatus).First());

        /// <summary>
        /// Every item here is sent with the Add action, which the by-booth sync shows going out as
        /// lines that start with A.
        /// </summary>
        private static WcfItem Item(int code, string name, double price) => new WcfItem { Code = code, ItemName = name, Price = price, Action = ItemAction.Add };

        [Fact]
        public void AnItemIsSentToAListeningScaleAndQueuedForOneThatIsNot()
        {
            AddScale(31, 31);
            AddScale(31, 32);
            using (var port = new ScalePort("127.0.0.31"))
            {
                // Price is sent in hundredths, so 12345 goes out as 123.45.
                Assert.Equal("{\"Messages\":null,\"Status\":1}", ServiceFixture.Rest("JSON/SyncItemScale?scaleCode=31&itemcode=3101&directkey=1&price=12345&itemName=Apple"));
                Assert.Contains("M 3101 Apple 123.45\n", ServiceFixture.WaitFor(() => port.Received, r => r.Length > 0));
            }
            Assert.Equal(SendStatus.Sent, StatusOf(31, 3101));

            // Scale 32 has no ScalePort, so the send fails. The row is kept as Queued, and the XML
            // reply carries a Persian failure message.
            var queued = ServiceFixture.Rest("XML/SyncItemScale?scaleCode=32&itemcode=3102&directkey=2&price=500&itemName=Pear");
            Assert.Contains("کالا فرستاده نشد و در صف ارسال مجدد قرار گرفت", queued);
            Assert.Contains("<Status>Failure</Status>", queued);
            Assert.Equal(SendStatus.Queued, StatusOf(32, 3102));

            // A scale code with no scale gives InvalidScaleCode instead of queuing anything.
            Assert.Contains("InvalidScaleCode", ServiceFixture.Rest("XML/SyncItemScale?scaleCode=3999&itemcode=3103&directkey=3&price=1&itemName=None"));
        }

        [Fact]
        public void ItemsAreSyncedByBoothAndQueuedPerScaleByScaleCode()
        {
            AddScale(33, 33);
            AddScale(34, 34);
            using (var port = new ScalePort("127.0.0.33"))
            {
                // Only booth 33 is named, so scale 34 in booth 34 gets nothing here.
                var byBooth = service.Soap.SyncItemsByBoothCode(new[] { 33 }, new[] { Item(3301, "Cherry", 900), Item(3302, "Grape", 700) });
                Assert.Equal(ItemSyncStatus.Success, byBooth.Status);
                // The two lines make 37 characters, 19 of them in the first. Waiting for 36
                // therefore outlasts the first line before the whole text is compared.
                Assert.Equal("A 3301 Cherry 9.00\nA 3302 Grape 7.00\n", ServiceFixture.WaitFor(() => port.Received, r => r.Length >= 36));
            }
            Assert.Equal(SendStatus.Sent, StatusOf(33, 3302));

            // The port is closed by now, so neither scale listens. The sync fails as a whole with
            // one message, both scales get the new item queued, and the stored price of 3301 is
            // still updated to 950.
            var byCode = service.Soap.SyncItemsByScaleCode(new[] { 33, 34 }, new[] { Item(3303, "Plum", 300), Item(3301, "Cherry", 950) });
            Assert.Equal(ItemSyncStatus.Failure, byCode.Status);
            // The message is compared exactly, trailing space included.
            Assert.Equal("بعضی کالا هافرستاده نشدند و در صف ارسال مجدد قرار گرفنتد ", byCode.Messages.Single());
            Assert.Equal(SendStatus.Queued, StatusOf(33, 3303));
            Assert.Equal(SendStatus.Queued, StatusOf(34, 3303));
            Assert.Equal(950, ServiceFixture.Db(db => db.Items.First(i => i.Code == 3301).Price));
        }

        [Fact]
        public void TheResendTimerSendsAQueuedItemOnceTheScaleListens()
        {
            AddScale(35, 35);
            ServiceFixture.Rest("JSON/SyncItemScale?scaleCode=35&itemcode=3501&directkey=1&price=250&itemName=Lemon");
            // Scale 35 has no listener yet, so the sync leaves the item Queued; the send seen
            // later can only come from the resend timer.
            Assert.Equal(SendStatus.Queued, StatusOf(35, 3501));
            using (var port = new ScalePort("127.0.0.35"))
            {
                // WaitFor polls until the timer has resent the item, and 250 hundredths arrive as
                // 2.50.
                Assert.Equal(SendStatus.Sent, ServiceFixture.WaitFor(() => StatusOf(35, 3501), s => s == SendStatus.Sent));
                Assert.Contains("M 3501 Lemon 2.50\n", port.Received);
            }
        }

        [Fact]
        public void AResendPastTheMaximumRetryCountIsMarkedFailedAndNotResent()
        {
            AddScale(36, 36);
            ServiceFixture.Rest("JSON/SyncItemScale?scaleCode=36&itemcode=3601&directkey=1&price=100&itemName=Lime");
            // The limit is read from the data context's default configuration.
            int max = ScaleCommDataContext.DefaultConfiguration.SendMaxRetryCount;
            Func<int> retries = () => ServiceFixture.Db(db => db.ScaleItems.First(s => s.Item.Code == 3601).RetryCount);
            // The resend timer may also be retrying this item, so the loop stops as soon as the
            // item leaves Queued instead of relying on its own call count. At most max + 1
            // attempts are made.
            for (int i = 0; i <= max && StatusOf(36, 3601) == SendStatus.Queued; i++)
                using (var sales = new Sales())
                    sales.ResendQueuedScaleItems();

            // With max at 3, for instance, four failed attempts leave RetryCount at 4 and the
            // status at Failed.
            Assert.Equal(SendStatus.Failed, StatusOf(36, 3601));
            Assert.Equal(max + 1, retries());
            // A Failed item is no longer picked up, so one more call leaves the count unchanged.
            using (var sales = new Sales())
                sales.ResendQueuedScaleItems();
            Assert.Equal(max + 1, retries());
        }

        [Fact]
        public void ThePingTimerRecordsThatAScaleAnswers()
        {
            AddScale(61, 61);
            // WaitFor polls the row until the timer has stamped a check time; no ScalePort is
            // opened for scale 61.
            var scale = ServiceFixture.WaitFor(() => ServiceFixture.Db(db => db.Scales.First(s => s.Code == 61)),
                s => s.LastConnectionCheckTime != null);
            Assert.True(scale.IsConnected);
            Assert.NotNull(scale.LastConnectionCheckTime);
        }

        [Fact]
        public void StartRecieveListensAgainForEveryScale()
        {
            AddScale(51, 51);
            using (var sales = new Sales())
                sales.StopRecieving(Sales.ListenerDictionary.Keys.First(s => s.Code == 51));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 3051));

            // StartRecieve opens the listeners of every scale again, so the same connection then
            // succeeds.
            Assert.True(service.Soap.StartRecieve());

            using (var client = new TcpClient("127.0.0.1", 3051))
                Assert.True(client.Connected);
        }

        /// <summary>
        /// Scale 41 resets a connection, then sends two tickets (the second with a second article);
        /// an address that is no scale sends to the same port; at the same time scale 42 sends a
        /// ticket whose item is unknown, a ticket, and one whose date cannot be stored.
        /// </summary>
        private static bool ReceiveTickets()
        {
            // Both scales sit in booth 41. Syncing items 4101 and 4102 stores them so that tickets
            // can refer to them; 4199 is never added.
            AddScale(41, 41);
            AddScale(41, 42);
            ServiceFixture.Rest("JSON/SyncItemScale?scaleCode=41&itemcode=4101&directkey=1&price=1000&itemName=Apple41");
            ServiceFixture.Rest("JSON/SyncItemScale?scaleCode=41&itemcode=4102&directkey=2&price=900&itemName=Cherry41");
            // The three senders run at once, so the service has to take connections from several
            // addresses to one port, and from two scales, concurrently.
            Task.WaitAll(
                Task.Run(() =>
                {
                    // The scale first resets a connection at once, then one before the service reads it.
                    foreach (int wait in new[] { 0, 1000 })
                        using (var reset = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.41"), 0)) { LingerState = new LingerOption(true, 0) })
                        {
                            reset.Connect(IPAddress.Loopback, 3041);
                            Thread.Sleep(wait);
                        }
                    // Ticket 1 is 1500 at price 1000 with total 1500, at 14:30 on 1402/07/15.
                    // Ticket 2 has 500 of item 4101 plus 100 of 4102, for a total of 1400, at
                    // 15:00 the same day.
                    ServiceFixture.SendRegisters("127.0.0.41", 3041,
                        ServiceFixture.Register(1, 4101, 1500, 1500, 1000, 1500, "1430150702"),
                        ServiceFixture.Register(2, 4101, 500, 500, 1000, 1400, "1500150702", ServiceFixture.Article2(4102, 100, 900, 900)));
                }),
                Task.Run(() => ServiceFixture.SendRegisters("127.0.0.99", 3041,
                    ServiceFixture.Register(9, 4101, 1000, 1000, 1000, 1000, "1430150702"))),
                Task.Run(() => ServiceFixture.SendRegisters("127.0.0.42", 3042,
                    ServiceFixture.Register(7, 4199, 1000, 1000, 1000, 1000, "1200150702"),
                    ServiceFixture.Register(8, 4101, 1000, 1000, 1000, 1000, "1200150702"),
                    ServiceFixture.Register(9, 4102, 1000, 1000, 1000, 1000, "0000000000"))));
            // The waits poll until scale 41 has three receipt items (one from ticket 1, two from
            // ticket 2) and scale 42 has two receipts (7 and 8).
            ServiceFixture.WaitFor(() => ServiceFixture.Db(db => db.ReceiptItems.Count(i => i.SalesReceipt.Scale.Code == 41)), n => n == 3);
            ServiceFixture.WaitFor(() => ServiceFixture.Db(db => db.SalesReceipt.Count(r => r.Scale.Code == 42)), n => n == 2);
            // The value only lets the facts observe the run through Received.Value.
            return true;
        }

        [Fact]
        public void RegistersAreStoredAsReceiptsOnlyFromTheScale()
        {
            Assert.True(Received.Value);
            var receipts = ServiceFixture.Db(db => db.SalesReceipt.Where(r => r.Scale.Code == 41).OrderBy(r => r.ReceiptNumber)
                .Select(r => new { r.ReceiptNumber, r.Total, r.ScaleSalesTime, Items = r.ReceiptItems.Count }).ToList());
            Assert.Equal(new[] { 1, 2 }, receipts.Select(r => r.ReceiptNumber));
            Assert.Equal(new[] { 1, 2 }, receipts.Select(r => r.Items));
            // The scale's "1430150702" is stored as 2023-10-07 14:30.
            Assert.Equal(new DateTime(2023, 10, 7, 14, 30, 0), receipts[0].ScaleSalesTime);
            // The register of an unknown item leaves its receipt without items, and the next is stored;
            // the items of a receipt that could not be stored are not added to another.
            Assert.Equal(0, ServiceFixture.Db(db => db.ReceiptItems.Count(i => i.SalesReceipt.ReceiptNumber == 7)));
            Assert.Equal(new[] { 4101 }, ServiceFixture.Db(db => db.ReceiptItems.Where(i => i.SalesReceipt.ReceiptNumber == 8).Select(i => i.Item.Code).ToList()));
            // Receipt 9 of scale 42, whose date could not be stored, is absent.
            Assert.Equal(new[] { 7, 8 }, ServiceFixture.Db(db => db.SalesReceipt.Where(r => r.Scale.Code == 42).Select(r => r.ReceiptNumber).OrderBy(n => n).ToList()));
        }

        [Fact]
        public void AReceiptIsFoundByItsBarcode()
        {
            Assert.True(Received.Value);
            // The barcode reads as two items, total 1400, receipt 2 and scale 41, matching ticket
            // 2.
            var receipt = service.Soap.RecieveSaleReceipts("250200014000002041");
            Assert.Equal(1400d, receipt.TotalAmount);
            // The date comes back in the Persian calendar and the time as hours and minutes.
            Assert.Equal("1402-07-15", receipt.SalesDate);
            Assert.Equal("15:00", receipt.SalesTime);
            Assert.Equal(new[] { 4101, 4102 }, receipt.Items.Select(i => i.Code).OrderBy(c => c));
            // Receipt 1's weight of 1500 comes back as a quantity of 1.5.
            Assert.Contains("\"Quantity\":1.5,\"TotalPrice\":1500", ServiceFixture.Rest("JSON/ReceieveSales?barcode=250100015000001041"));
            // Prefix 26 makes the barcode invalid, and the answer is null.
            Assert.Null(service.Soap.RecieveSaleReceipts("260200014000002041"));
        }

        [Fact]
        public void ReceiptsAreFoundByTimeAndScale()
        {
            Assert.True(Received.Value);
            var from = new DateTime(2023, 10, 7, 14, 0, 0);
            // The window from 14:00 to 14:45 holds receipt 1 at 14:30. It excludes receipt 2 at
            // 15:00 and the 12:00 receipts of scale 42.
            var byTime = service.Soap.RecieveSaleReceiptsByTime(from, from.AddMinutes(45));
            Assert.Equal(new[] { 1 }, byTime.Select(r => r.ReceiptNumber));
            // Widened to 16:00 and limited to scale 41, the search returns both receipts, the
            // second with its two items.
            var byScale = service.Soap.RecieveSaleReceiptsByTimeAndScale(from, from.AddHours(2), new[] { 41 });
            Assert.Equal(new[] { 1, 2 }, byScale.Select(r => r.ReceiptNumber));
            Assert.Equal(2, byScale[1].Items.Count);
        }

        [Fact]
        public void SingleItemSalesAreFoundByScaleAndPersianDay()
        {
            Assert.True(Received.Value);
            var sales = ServiceFixture.Rest("JSON/ReceiveSingleItemSales?scalecode=41&startdate=14020715&enddate=14020715");
            // The three ItemCode entries are the one item of receipt 1 and the two of receipt 2.
            Assert.Equal(3, sales.Split(new[] { "\"ItemCode\"" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("\"ItemCode\":4102,\"ItemName\":\"Cherry41\"", sales);
            // The next Persian day holds no sales and gives an empty JSON array.
            Assert.Equal("[]", ServiceFixture.Rest("JSON/ReceiveSingleItemSales?scalecode=41&startdate=14020716&enddate=14020716"));
            // Dates written with dashes or slashes give the same answer as plain digits.
            Assert.Equal(sales, ServiceFixture.Rest("JSON/ReceiveSingleItemSales?scalecode=41&startdate=1402-07-15&enddate=1402/07/15"));
        }

        [Fact]
        public void TheLastReceiptsAreCountedBackFromTheNewest()
        {
            Assert.True(Received.Value);
            // The count is taken at run time, since every receipt stored so far takes part.
            var count = ServiceFixture.Db(db => db.SalesReceipt.Count());
            var newest = ServiceFixture.Db(db => db.SalesReceipt.OrderByDescending(r => r.Id).Select(r => r.ReceiptNumber).First());
            // RecieveLastReceipts(n) gives the nth newest receipt by Id. So 1 gives the newest,
            // the total count gives the oldest, and one past the count gives null.
            Assert.Equal(newest, service.Soap.RecieveLastReceipts(1).ReceiptNumber);
            Assert.Equal(ServiceFixture.Db(db => db.SalesReceipt.OrderBy(r => r.Id).Select(r => r.ReceiptNumber).First()),
                service.Soap.RecieveLastReceipts(count).ReceiptNumber);
            Assert.Null(service.Soap.RecieveLastReceipts(count + 1));
        }

        [Fact]
        public void AScaleWithReceiptsIsDeletedSoftly()
        {
            Assert.True(Received.Value);
            // Scale 42 has receipts, so deleting it only marks it IsDeleted, and the receipt facts
            // still find their rows through it.
            Assert.Equal(EntityChangeResult.Success, service.Soap.DeleteScale(new WcfScale { Code = 42 }));
            Assert.True(ServiceFixture.Db(db => db.Scales.First(s => s.Code == 42).IsDeleted));
            // GetScale leaves out deleted scales.
            Assert.DoesNotContain(service.Soap.GetScale(), s => s.Code == 42);
            // It keeps its booth.
            Assert.Contains(service.Soap.GetScaleByBooth(41), s => s.Code == 42);
        }
    }
}
