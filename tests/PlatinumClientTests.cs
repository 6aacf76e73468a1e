/*
 * Drives PlatinumClient through start, stop, proxy and data-folder cases, with a local TcpListener
 * standing in as the proxy. Each test instance records whether the data folder and exe config file
 * existed and saves the Proxy, Username and Password settings, and Dispose puts them all back.
 * SetProxy rewrites those settings before a client is made, NewClient replaces the process-wide
 * client, and WaitFor polls until background work shows an effect such as the folder appearing or
 * a connection waiting on the listener.
 */
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Dell.Pla.P1.MessageClient;
using TelemetryLib;
using Xunit;

namespace Tests
{
    public class PlatinumClientTests : IDisposable
    {
        /// <summary>
        /// The folder name is read by reflection from the client's private static DATA_OUT_PATH and
        /// placed under the common application data folder.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            (string)typeof(PlatinumClient).GetField("DATA_OUT_PATH", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        private static readonly string[] ProxyKeys = { "Proxy", "Username", "Password" };
        private static PlatinumClient _last;

        private readonly bool _dataFolderExisted = Directory.Exists(DataFolder);
        private readonly string _configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
        private readonly bool _configFileExisted;
        private readonly string[] _savedSettings = ProxyKeys.Select(k => ConfigurationManager.AppSettings[k]).ToArray();
        /// <summary>
        /// Port 0 lets the system pick a free port, which ListenerProxy reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public PlatinumClientTests()
        {
            _configFileExisted = File.Exists(_configFile);
            _listener.Start();
        }

        public void Dispose()
        {
            // Restores the state captured when the instance was made: saved settings are written
            // back, with null values left absent, and the config file and data folder are removed
            // only if the test created them.
            _last?.StopClient();
            _listener.Stop();
            SetProxy(_savedSettings);
            if (!_configFileExisted)
            {
                File.Delete(_configFile);
            }
            if (!_dataFolderExisted)
            {
                DeleteDataFolder();
            }
        }

        private string ListenerProxy => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

        private static void DeleteDataFolder()
        {
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
            // A test may leave a plain file at the folder path to block the directory, so that
            // file is removed too; File.Delete does nothing when no file is there.
            File.Delete(DataFolder);
        }

        private static void SetProxy(params string[] values)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            for (int i = 0; i < ProxyKeys.Length; i++)
            {
                config.AppSettings.Settings.Remove(ProxyKeys[i]);
                // Values pair with ProxyKeys by position, and a null value leaves its key removed.
                if (values[i] != null)
                {
                    config.AppSettings.Settings.Add(ProxyKeys[i], values[i]);
                }
            }
            config.Save();
            // Without the refresh, ConfigurationManager.AppSettings would keep serving its cached
            // values to the next client.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// A new PlatinumClient made as SingletonBase makes one. The SDK keeps one client per
        /// process, so the last test client is stopped and forgotten first.
        /// </summary>
        private static PlatinumClient NewClient()
        {
            _last?.StopClient();
            _last?.Client.Clear();
            return _last = (PlatinumClient)Activator.CreateInstance(typeof(PlatinumClient), true);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls at most 200 times, 50 ms apart, about ten seconds, then asserts the condition
            // once more so a late success still passes.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void StartAndStopSayWhetherThereWasAnythingToDo()
        {
            DeleteDataFolder();
            PlatinumClient client = NewClient();

            Assert.True(client.StartClient());
            WaitFor(() => Directory.Exists(DataFolder));
            Assert.False(client.StartClient());
            Assert.True(client.StopClient());
            Assert.False(client.StopClient());
        }

        [Fact]
        public void TheProxyIsUsedOnlyWithUsernameAndPassword()
        {
            SetProxy(ListenerProxy, "user", "");
            DeleteDataFolder();
            PlatinumClient client = NewClient();
            Assert.True(client.StartClient());
            WaitFor(() => Directory.Exists(DataFolder));
            // Extra wait after the folder appears, so a connection through the proxy would have
            // time to reach the listener; with an empty password none should arrive.
            Thread.Sleep(300);
            Assert.False(_listener.Pending());

            SetProxy(ListenerProxy, "user", "secret");
            Assert.True(NewClient().StartClient());
            WaitFor(() => _listener.Pending());
        }

        [Fact]
        public void AProxyFailureRebuildsTheClientFromTheSettingsReadAgain()
        {
            // Starting and stopping a listener yields a port with nothing listening, so the proxy
            // connection fails.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            SetProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port, "user", "secret");
            closed.Stop();
            PlatinumClient client = NewClient();
            QueueMessageClient first = client.Client;

            Assert.True(client.StartClient());
            // The failure path replaces client.Client, so a different QueueMessageClient shows the
            // rebuild happened.
            WaitFor(() => client.Client != first);
            QueueMessageClient second = client.Client;

            // The rebuilt client has the handler: its own failure rebuilds it again, now with the listener.
            SetProxy(ListenerProxy, "user", "secret");
            Assert.True(client.StopClient());
            Assert.True(client.StartClient());
            WaitFor(() => client.Client != second);
            Assert.True(client.IsWorking);

            Assert.True(client.StopClient());
            Assert.True(client.StartClient());
            WaitFor(() => _listener.Pending());
        }

        [Fact]
        public void ADataFolderFailureStopsTheClientUntilTheFolderCanBeMade()
        {
            DeleteDataFolder();
            File.WriteAllText(DataFolder, "");
            PlatinumClient client = NewClient();

            Assert.True(client.StartClient());
            // A file at the folder path keeps the directory from being made, and the client stops
            // working.
            WaitFor(() => !client.IsWorking);

            File.Delete(DataFolder);
            Assert.True(client.StartClient());
            WaitFor(() => Directory.Exists(DataFolder));
        }
    }
}
