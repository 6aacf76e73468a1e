// Stand-in for the telemetry SDK's configuration types that TelemetryLib.PlatinumClient fills in.
using System;
using System.Net;

namespace Dell.Pla.P1.MessageClient
{
    public class MessageClientConfiguration
    {
        public string ApiKey { get; set; }
        public string WebSvcEndPoint { get; set; }
        public string SecretKey { get; set; }
        public string ApplicationVersion { get; set; }
        public string PlatinumFolderPath { get; set; }
        public ProxySettings UserProxy { get; set; }
        /// <summary>Seconds.</summary>
        public int Timeout { get; set; }
    }

    public class ProxySettings
    {
        public Uri ProxyUri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public IWebProxy Proxy { get; set; }
    }

    public class ExceptionReachedEventArgs : EventArgs
    {
        public ExceptionReachedEventArgs(Exception exceptionDetails)
        {
            ExceptionDetails = exceptionDetails;
        }

        public Exception ExceptionDetails { get; }
    }
}

namespace Dell.Pla.P1.MessageClient.Exceptions
{
    public class FolderPathException : Exception
    {
        public FolderPathException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ProxySettingException : Exception
    {
        public ProxySettingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
