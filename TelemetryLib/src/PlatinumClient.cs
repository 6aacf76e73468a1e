using Dell.Pla.P1.MessageClient;
using Dell.Pla.P1.MessageClient.Exceptions;
using Quartz;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using Utilities;

namespace TelemetryLib
{
    /// <summary>
    /// One shared uploader per process; Start and Stop use a lock so the working flag and the
    /// schedule change together.
    /// </summary>
    public class PlatinumClient : SingletonBase<PlatinumClient>
    {
        public QueueMessageClient Client { get; set; }
        private readonly object m_lock = new object();

        #region Platinum ApiKey, EndPoint, SecretKey Details
        // Platinum ApiKey
        private const string API_KEY = "<API_KEY>";
        // Platinum WebServiceEndPoint
        private const string WEB_SVC_END_POINT = "https://telemetry-sdk.example";
        // Platinum SecretKey Details
        private const string SECRET_KEY = "<SECRET_KEY>";

        //Staging
        // Platinum ApiKey
        private const string Staging_API_KEY = "<STAGING_API_KEY>";
        // Platinum WebServiceEndPoint
        private const string Staging_WEB_SVC_END_POINT = "https://qa-telemetry.example/";
        // Platinum SecretKey Details
        private const string Staging_SECRET_KEY = "<STAGING_SECRET_KEY>";

        //Description of the data Get or Put path
        private const string DATA_OUT_PATH = @"Fabrikam\OS Recovery Tool\data";

        private bool isWorking;

        public bool IsWorking
        {
            get { return isWorking; }
            set { isWorking = value; }
        }

        #endregion

        private PlatinumClient()
        {
            try
            {
                IsWorking = false;
                //Calling the methods
                MessageClientConfiguration config = GetConfiguration();
                //Create client instance and intialize exception handler
                Client = QueueMessageClient.GetInstance(config, DummyHelper);
                Client.ExceptionEvent += client_exceptionHandler;
            }
            catch (ArgumentException ex)
            {
                Log.Error(ex.Message);
            }
        }

        #region public methods
        /// <summary>
        /// Helper function passed to the message client; returns the message unchanged
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        static public string DummyHelper(string message)
        {
            return message;
        }
        
        public bool StartClient()
        {
            lock (m_lock)
            {
                // Returns false if there is no client or it is already running, so repeated calls
                // do not schedule a second start.
                if (Client != null && !isWorking)
                {
                    // starting the client
                    Client.ScheduleStart();
                    isWorking = true;
                    return true;
                }
            }
            return false;
        }

        public bool StopClient()
        {
            lock (m_lock)
            {
                // Returns false if there is no client or it is not running.
                if (Client != null && isWorking)
                {
                    // Stopping the client
                    Client.ScheduleStop();
                    isWorking = false;
                    return true;
                }
            }
            return false;
        }
        #endregion
        #region private methods
        /// <summary>
        /// This method is used to
        /// 1. Catch the PLA exceptions
        /// 2. It is necessary to supply the ExceptionHandler. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void client_exceptionHandler(object sender, ExceptionReachedEventArgs e)
        {
            // Exact type checks are used here, so subclasses of these exceptions fall through to
            // the log line below.
            if (e.ExceptionDetails.GetType()== typeof(FolderPathException))
            {
                // A folder path failure stops the client without logging; StopClient clears
                // isWorking, so a later StartClient call can start it again.
                StopClient();
                return;
            }

            if (e.ExceptionDetails.GetType() == typeof(JobExecutionException))
            {
                if (e.ExceptionDetails.InnerException?.GetType() == typeof(SchedulerException))
                {
                    // Only a ProxySettingException nested exactly two levels down (job, then
                    // scheduler) triggers a rebuild: the client is cleared, a fresh configuration
                    // is read so proxy settings are looked up again, and the handler is reattached
                    // to the new instance.
                    if (e.ExceptionDetails.InnerException.InnerException?.GetType() == typeof(ProxySettingException))
                    {
                        // Client is swapped under m_lock, so StartClient and StopClient see either
                        // the old client or the new one.
                        lock (m_lock)
                        {
                            Client.Clear();
                            Client = QueueMessageClient.GetInstance(GetConfiguration(), DummyHelper);
                            Client.ExceptionEvent += client_exceptionHandler;
                        }
                        return;
                    }
                }
            }
            Log.Error(e.ExceptionDetails.Message);
        }

        /// <summary>
        /// This method is used to define the configuration
        /// Ex: API key, file path etc.
        /// </summary>
        /// <returns></returns>
        private MessageClientConfiguration GetConfiguration()
        {
            ProxySettings proxySetting = null;
            // Reports this assembly's version, not the version of the host executable.
            string assemblyVersion = typeof(PlatinumClient).Assembly.GetName().Version.ToString();
            // Explicit proxy settings apply only when Proxy, Username and Password are all
            // non-empty; Domain is optional and may be null. Otherwise the system default proxy is
            // used.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Proxy"]) &&
                !string.IsNullOrEmpty(ConfigurationManager.AppSettings["Username"]) &&
                !string.IsNullOrEmpty(ConfigurationManager.AppSettings["Password"]))
            {
                proxySetting = new ProxySettings()
                {
                    ProxyUri = new System.Uri(ConfigurationManager.AppSettings["Proxy"]),
                    Username = ConfigurationManager.AppSettings["Username"],
                    Password = ConfigurationManager.AppSettings["Password"],
                    Domain = ConfigurationManager.AppSettings["Domain"] 
                };
            }else
            {
                proxySetting = new ProxySettings()
                {
                    Proxy = GetProxy()
                };
            }

            // Creates a message client configuration.
            var config = new MessageClientConfiguration()
            {
                // Platinum ApiKey 
                ApiKey = API_KEY,
                // Platinum WebSvcEndPoint
                WebSvcEndPoint = WEB_SVC_END_POINT,
                // Platinum SecretKey   
                SecretKey = SECRET_KEY,
                // Application Version number that uses the platinum code
                ApplicationVersion = assemblyVersion,
                // Client Directory path 
                PlatinumFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DATA_OUT_PATH),
                UserProxy = proxySetting,
                Timeout = 600
            };
            return config;
        }
        private IWebProxy GetProxy()
        {
            // The request is only created to read the proxy that the system would use for the
            // endpoint; it is never sent.
            WebRequest req = HttpWebRequest.Create(WEB_SVC_END_POINT);
            IWebProxy proxy = req.Proxy;
            // The current user's credentials are used for proxies that require authentication.
            proxy.Credentials = CredentialCache.DefaultCredentials;
            return proxy;
        }
        #endregion
    }
}
