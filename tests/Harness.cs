/*
 * Shared test scaffolding: a static helper that points the data context at a local database,
 * empties the EWS store, the processor cache and the stored processor values, creates processors,
 * and reads bookings, processor values and room values back. The Pms class plays the other end of
 * a FIAS TCP link on a loopback port chosen by the OS. It creates an interface processor aimed at
 * that port, runs its Execute on a separate thread under a cancellation token, and accepts its
 * connection. Tests then Send records and poll Received or Read, and Dispose cancels the token,
 * joins the thread and closes the socket and listener in that order. Parallel test runs are turned
 * off for the assembly because every test uses these same static stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BRARETIA.FiasProtocol;
using Mongoose.Common.Data;
using Mongoose.Ews.Server.Data;
using Mongoose.Process;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRARETIA.Tests
{
    internal static class Harness
    {
        /// <summary>
        /// Control characters that frame each FIAS record; tests build a record as Stx +
        /// "GI|RN101|..." + Etx.
        /// </summary>
        public const string Stx = "\u0002";
        public const string Etx = "\u0003";

        /// <summary>
        /// A static constructor runs before any member of Harness is used, so the connection
        /// setting exists before SqlConnectionString, Create or Reset reach the data layer.
        /// </summary>
        static Harness()
        {
            Environment.SetEnvironmentVariable("MongooseDbContext",
                "metadata=res://*/;provider=System.Data.SqlClient;provider connection string=\"Data Source=localhost;Initial Catalog=Mongoose\"");
        }

        public static string SqlConnectionString => ServerManagerProcessorBase.GetSqlConnectionString();

        /// <summary>
        /// A processor as the host creates it, after the EWS store, the cache and the processor
        /// values of earlier tests are emptied.
        /// </summary>
        public static T Create<T>()
        {
            Reset();
            return (T)HostExample.Program.Create(typeof(T));
        }

        public static void Reset()
        {
            EwsStore.EwsServers.Clear();
            EwsStore.EwsContainerItems.Clear();
            EwsStore.EwsValueItems.Clear();
            var cache = new ProcessorCache();
            // Removes every cached item under the FIAS tenant, so BookingsInCache and Bookings
            // count only what the current test adds.
            foreach (var key in cache.Keys(Fias.CacheTenantName)) cache.DeleteItem(key, Fias.CacheTenantName);
            var values = new ProcessorValueSource();
            // FindOrCreate also creates any of the three values that is missing, and Save persists
            // the nulls; tests such as the connection status check rely on starting from null.
            foreach (var key in new[] { "ConnectionStatus", Fias.GrmsNamingCsvInfoProcessorValueKey, Fias.RoomCountProcessorValueKey }) values.FindOrCreate(key, null, null).Value = null;
            values.Save();
        }

        public static List<Booking> Bookings(Processor processor)
        {
            // Casts every item under the tenant to Booking, so anything else stored there makes
            // the cast throw.
            return processor.Cache.Keys(Fias.CacheTenantName).Select(k => (Booking)processor.Cache.RetrieveItem(k, Fias.CacheTenantName)).ToList();
        }

        public static string Value(Processor processor, string key)
        {
            return processor.FindOrCreateProcessorValue(key).Value;
        }

        /// <summary>
        /// The values of the room's value items by name.
        /// </summary>
        public static Dictionary<string, string> Room(string name)
        {
            // Single throws if no room or more than one room has the name, so a duplicate
            // container fails the test here.
            var room = EwsStore.EwsContainerItems.Single(c => c.Name == name);
            // Keyed by value item name; ToDictionary throws if the room has two value items with
            // the same name.
            return EwsStore.EwsValueItems.Where(v => v.Parent_Id == room.Id).ToDictionary(v => v.Name, v => v.Value);
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls every 50 ms for up to 20 seconds, then fails the test with "timed out" instead
            // of hanging.
            var end = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// The PMS end of a FIAS link, with an interface processor connected to it on its own thread.
    /// </summary>
    internal sealed class Pms : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Connect reads back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Keeps everything read since the connection opened, so Received returns all bytes so far
        /// and not only the newest ones.
        /// </summary>
        private readonly StringBuilder _received = new StringBuilder();
        private Thread _thread;
        private TcpClient _client;

        public InterfaceProcessorBase Connect(Type type, Action<InterfaceProcessorBase> configure = null)
        {
            // The listener must be started before the processor thread runs, so its connect
            // attempt finds a port to reach.
            _listener.Start();
            Harness.Reset();
            var processor = (InterfaceProcessorBase)HostExample.Program.Create(type);
            processor.IpAddress = "127.0.0.1";
            // The port is set through reflection, found by name on the concrete type; if that type
            // has no PortNumber, GetProperty returns null and this line throws.
            type.GetProperty("PortNumber").SetValue(processor, ((IPEndPoint)_listener.LocalEndpoint).Port);
            processor.PmsConnectionRetryInterval = 0;
            // Runs after the defaults above and before the thread starts, so a test can override
            // settings such as HeartbeatMins before the first data flows.
            configure?.Invoke(processor);
            _thread = new Thread(() => processor.Execute(_stop.Token));
            _thread.Start();
            var accept = _listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(TimeSpan.FromSeconds(20)), "the interface processor did not connect");
            _client = accept.Result;
            return processor;
        }

        public void Send(string data)
        {
            var bytes = Encoding.ASCII.GetBytes(data);
            _client.GetStream().Write(bytes, 0, bytes.Length);
        }

        public string Received()
        {
            // Reads only bytes already waiting and never blocks, so a caller that needs a reply
            // polls it through WaitUntil.
            var stream = _client.GetStream();
            var buffer = new byte[1024];
            while (stream.DataAvailable) _received.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
            return _received.ToString();
        }

        /// <summary>
        /// Reads one byte; 0 when the processor has closed the connection.
        /// </summary>
        public int Read()
        {
            // Read blocks for at most 20 seconds, after which the socket read throws instead of
            // returning.
            _client.ReceiveTimeout = 20000;
            return _client.GetStream().Read(new byte[1], 0, 1);
        }

        /// <summary>
        /// Stops the processor as the host does and waits for it to end the link.
        /// </summary>
        public void Stop()
        {
            _stop.Cancel();
            _thread?.Join();
        }

        public void Dispose()
        {
            // The processor is stopped first so it can send its link-end record and close its side
            // before this end closes; calling Stop again after a test has already stopped is
            // harmless.
            Stop();
            _client?.Close();
            _listener.Stop();
        }
    }
}
