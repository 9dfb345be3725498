// Example host: does the integration host's part for one integration. It creates the folder's
// InterfaceProcessor and ServerManagerProcessor, applies their [DefaultValue]s, runs the interface
// processor on its own thread and the server manager processor every few seconds, and prints the
// EWS server's rooms and values after each run, until Ctrl+C.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using BRARETIA.FiasProtocol;
using Mongoose.Ews.Server.Data;
using Mono.Unix;
using Mono.Unix.Native;

namespace HostExample
{
    public static class Program
    {
        private static readonly Dictionary<string, Type[]> Integrations = new Dictionary<string, Type[]>
        {
            { "ElteVia", new[] { typeof(BRARETIA.ElteVia.InterfaceProcessor), typeof(BRARETIA.ElteVia.ServerManagerProcessor) } },
            { "PrologicFirst", new[] { typeof(BRARETIA.PrologicFirst.InterfaceProcessor), typeof(BRARETIA.PrologicFirst.ServerManagerProcessor) } },
            { "OnQ", new[] { typeof(BRARETIA.OnQ.InterfaceProcessor), typeof(BRARETIA.OnQ.ServerManagerProcessor) } },
            { "Optima", new[] { typeof(BRARETIA.Optima.InterfaceProcessor), typeof(BRARETIA.Optima.ServerManagerProcessor) } },
        };

        public static int Main(string[] args)
        {
            Type[] types;
            if (args.Length != 1 || !Integrations.TryGetValue(args[0], out types))
            {
                Console.Error.WriteLine("usage: HostExample " + string.Join("|", Integrations.Keys));
                return 2;
            }

            var interfaceProcessor = (InterfaceProcessorBase)Create(types[0]);
            interfaceProcessor.IpAddress = ConfigurationManager.AppSettings["PmsIpAddress"] ?? "127.0.0.1";
            var serverManager = (ServerManagerProcessorBase)Create(types[1]);

            var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
            // Mono raises CancelKeyPress only while stdin and stdout are a terminal; otherwise Ctrl+C
            // ends the process before LE is sent, so SIGINT is also waited for here.
            var sigint = new UnixSignal(Signum.SIGINT);
            new Thread(() => { sigint.WaitOne(); stop.Cancel(); }) { IsBackground = true }.Start();
            var reader = new Thread(() => interfaceProcessor.Execute(stop.Token));
            reader.Start();
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    foreach (var prompt in serverManager.Execute(stop.Token)) Console.WriteLine(prompt.Severity + ": " + prompt.Message);
                    Print(serverManager.DataAdapter);
                    stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                }
            }
            catch (OperationCanceledException)
            {
            }
            reader.Join();
            serverManager.Dispose();
            return 0;
        }

        /// <summary>
        /// Creates a processor with the [DefaultValue] of each of its properties, as the host does.
        /// </summary>
        public static object Create(Type type)
        {
            var processor = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
            {
                var defaultValue = property.GetCustomAttribute<DefaultValueAttribute>();
                if (defaultValue != null) property.SetValue(processor, defaultValue.Value);
            }
            return processor;
        }

        private static void Print(EwsServerDataAdapter adapter)
        {
            Console.WriteLine($"EWS server '{adapter.Server.Name}':");
            foreach (var container in adapter.ContainerItems)
            {
                var values = adapter.ValueItems.Where(v => v.Parent_Id == container.Id).Select(v => $"{v.Name}={v.Value}");
                Console.WriteLine($"  {container.Description} {container.Name} [{container.AlternateId}] {string.Join("  ", values)}");
            }
        }
    }
}
