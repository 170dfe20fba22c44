using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;

namespace Galsanor
{
    /// <summary>
    /// Where the data server (DAS.exe) listens, how to reach it, and starting it when it is not running.
    /// Its settings are in DAS.exe.config beside this library.
    /// </summary>
    public static class Loader
    {
        /// <summary>
        /// Who starts the DAS: the OPC bindings (the plug-in).
        /// </summary>
        public enum ActivatorType { Bindings }

        public const string DEFAULT_PORT = "8733";

        public static readonly Binding netTcpBinding = new NetTcpBinding(SecurityMode.None)
        {
            MaxReceivedMessageSize = int.MaxValue,
            ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max,
            SendTimeout = TimeSpan.FromMinutes(10),
            ReceiveTimeout = TimeSpan.FromDays(1)
        };

        /// <summary>
        /// Where DAS.exe is: beside this library.
        /// </summary>
        static string dasDirectory => Path.GetDirectoryName(typeof(Loader).Assembly.Location);

        /// <summary>
        /// DAS.exe.config. Mono's Save writes only the settings marked modified and drops the rest, so
        /// every setting is marked.
        /// </summary>
        public static Configuration getExeConfig()
        {
            var c = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(dasDirectory, "DAS.exe.config") }, ConfigurationUserLevel.None);
            foreach (KeyValueConfigurationElement e in c.AppSettings.Settings) e.Value = e.Value;
            return c;
        }

        public static string Port
        {
            get { return getExeConfig().AppSettings.Settings["DataServerPort"]?.Value ?? DEFAULT_PORT; }
        }

        /// <summary>
        /// The service's address on this machine; a null port is the DAS's own setting.
        /// </summary>
        public static string GetServerUri(string port, string serviceName)
        {
            return "net.tcp://localhost:" + (string.IsNullOrEmpty(port) ? Port : port) + "/" + serviceName;
        }

        public static void SetMaxItemsInObjectGraph(ServiceEndpoint endpoint)
        {
            foreach (var op in endpoint.Contract.Operations)
            {
                var b = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (b != null) b.MaxItemsInObjectGraph = int.MaxValue;
            }
        }

        /// <summary>
        /// Whether the data server answers on its port.
        /// </summary>
        public static bool ServerAnswers(int port)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    c.Connect("localhost", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts DAS.exe (with the activator on its command line) unless its port answers, then waits
        /// up to a minute for the port.
        /// </summary>
        public static void StartDAS(ActivatorType activator)
        {
            int port = int.Parse(Port);
            if (ServerAnswers(port)) return;
            string exe = Path.Combine(dasDirectory, "DAS.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "/activator:" + activator)
            {
                UseShellExecute = false,
                WorkingDirectory = dasDirectory
            });
            for (int i = 0; i < 600 && !ServerAnswers(port); i++) Thread.Sleep(100);
            if (!ServerAnswers(port)) throw new TimeoutException("сервер данных не запустился");
        }
    }
}
