using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using ScaleComm.DataContext;
using ScaleComm.WcfService;
using ScaleComm.WinService;
using Xunit;

namespace ScaleComm.Tests
{
    /// <summary>
    /// Starts the service once through its own OnStart, with the ping and resend timers enabled in
    /// the configuration row, against the SQL Server stand-in that the test command starts.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string RestBase = "http://127.0.0.1:2016/ScaleCommRESTService/";
        private readonly StartableService service = new StartableService();

        public ServiceFixture()
        {
            Configuration cfg = ScaleCommDataContext.DefaultConfiguration;
            using (var db = new ScaleCommDataContext())
            {
                cfg = db.Configurations.First();
                cfg.PingTimerEnabled = cfg.SendTimerEnabled = true;
                // Both timers share the service's Sales instance: they tick at different intervals.
                cfg.PingTimerIntervalSeconds = 3;
                cfg.SendTimerIntervalSeconds = 2;
                cfg.SendMaxRetryCount = 3;
                db.Entry(cfg).State = EntityState.Modified;
                db.SaveChanges();
            }
            ScaleCommDataContext.DefaultConfiguration = null;
            // The service sleeps on pool threads while it receives, and SqlClient's MARS reads need
            // pool threads too: the tests do not wait for the pool to grow.
            ThreadPool.SetMinThreads(32, 32);
            service.Start();
            Soap = new ChannelFactory<IScaleCommService>(new BasicHttpBinding(), "http://127.0.0.1:2015/ScaleCommWCFService").CreateChannel();
            // Mono's channel factory, like its listener, leaves an ambient transaction on the thread
            // that opens it; the tests' own database work must not join it.
            ((ICommunicationObject)Soap).Open();
            System.Transactions.Transaction.Current = null;
        }

        public IScaleCommService Soap { get; }

        public void Dispose() => service.Halt();

        public static string Rest(string path)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString(RestBase + path);
        }

        public static T Db<T>(Func<ScaleCommDataContext, T> query)
        {
            using (var db = new ScaleCommDataContext())
                return query(db);
        }

        /// <summary>A 130-character Register_LY register.</summary>
        public static string Register(int ticket, int item, int weight, int amount, int price, int total, string dateTime, string article2 = null)
        {
            var register = string.Concat("00", "01", "01", "0", ticket.ToString("000000"), "00000", "01", "00", "+",
                total.ToString("000000000"), "00001", "00", "+", "00", "0", "0", item.ToString("000000"),
                weight.ToString("000000"), "+", amount.ToString("000000000"), price.ToString("0000000"), "0", "0000", "00", "00",
                (article2 ?? Article2(0, 0, 0, 0)).PadRight(38, '0'), dateTime);
            return register;
        }

        public static string Article2(int item, int weight, int amount, int price) =>
            item.ToString("000000") + weight.ToString("000000") + amount.ToString("0000000000") + price.ToString("0000000") + "000000";

        /// <summary>Plays a scale: connects from its address to the server and writes registers.</summary>
        public static void SendRegisters(string scaleAddress, int txPort, params string[] registers)
        {
            using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse(scaleAddress), 0)))
            {
                client.Connect(IPAddress.Loopback, txPort);
                var bytes = Encoding.ASCII.GetBytes(string.Concat(registers));
                client.GetStream().Write(bytes, 0, bytes.Length);
                // The service waits seven seconds before it reads, then stores the receipts.
                Thread.Sleep(10000);
            }
        }

        public static T WaitFor<T>(Func<T> read, Func<T, bool> done, int seconds = 15)
        {
            var value = read();
            for (int i = 0; i < seconds * 4 && !done(value); i++)
            {
                Thread.Sleep(250);
                value = read();
            }
            return value;
        }

        private class StartableService : ScaleCommWinService
        {
            public void Start() => OnStart(new string[0]);
            public void Halt() => OnStop();
        }
    }

    /// <summary>A scale's item port: accepts the item lines that the Dibalscop library writes.</summary>
    public class ScalePort : IDisposable
    {
        private readonly TcpListener listener;
        private readonly StringBuilder received = new StringBuilder();

        public ScalePort(string address, int port = 3000)
        {
            listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public string Received { get { lock (received) return received.ToString(); } }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var buffer = new byte[4096];
                        int n;
                        while ((n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                            lock (received) received.Append(Encoding.UTF8.GetString(buffer, 0, n));
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose() => listener.Stop();
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
