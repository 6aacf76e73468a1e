/*
 * Static front end over log4net. The static constructor configures log4net from an XML resource
 * embedded in this assembly and gets the logger named Logger, and each level method formats the
 * message and writes it under a lock. Nothing is written until IsEnabled is set to true, since the
 * flag starts false. The If variants drop the call when their condition is false, and every level
 * ignores a null format.
 */
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using System;

namespace Utilities
{
    public static class Log
    {
        #region Enums

        enum LogLevel
        {
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }

        #endregion Enums

        private static readonly ILog logger;
        private static object syncObj = new object();
        private static bool isEnabled;

        public static bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        static Log()
        {
            string appName = Assembly.GetExecutingAssembly().GetName().Name;

            string resFileName = ".log4net.xml";

            // The first resource whose name ends with .log4net.xml, ignoring case, is used;
            // manifest resource names carry a namespace prefix, which is why the ending is
            // matched.
            foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (res.EndsWith(resFileName, StringComparison.CurrentCultureIgnoreCase))
                {
                    resFileName = res;
                    break;
                }
            }

            // GetExecutingAssembly is the assembly that holds this class, so the configuration
            // comes from here and not from the calling program.
            using (Stream configStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resFileName))
            {
                XmlConfigurator.Configure(configStream);
            }

            logger = LogManager.GetLogger("Logger");
        }

        private static void log(LogLevel level, string format, params object[] args)
        {
            if (IsEnabled)
            {
                string formatedMessage;
                // Without args the format is used verbatim, so braces in a plain message are
                // written as they are. With args, string.Format throws FormatException on a bad
                // placeholder, and that exception escapes to the caller.
                if ((args == null) || (args.Length == 0))
                {
                    formatedMessage = format;
                }
                else
                {
                    formatedMessage = string.Format(format, args);
                }

                // The lock serializes writes from all threads across every level.
                lock (syncObj)
                {
                    switch (level)
                    {
                        case LogLevel.Debug:
                            logger.Debug(formatedMessage);
                            break;
                        case LogLevel.Info:
                            logger.Info(formatedMessage);
                            break;
                        case LogLevel.Warn:
                            logger.Warn(formatedMessage);
                            break;
                        case LogLevel.Error:
                            logger.Error(formatedMessage);
                            break;
                        case LogLevel.Fatal:
                            logger.Fatal(formatedMessage);
                            break;
                    }
                }
            }
        }

        public static void Debug(string format, params object[] args)
        {
            // A null format is dropped; a null args array goes through and counts as no arguments.
            if (format == null)
            {
                return;
            }

            log(LogLevel.Debug, format, args);
        }

        public static void DebugIf(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                return;
            }

            // Forwards the args array as it is, so its elements are not wrapped in a further
            // array.
            Debug(format, args);
        }

        public static void Info(string format, params object[] args)
        {
            if (format == null)
            {
                return;
            }

            log(LogLevel.Info, format, args);
        }

        public static void InfoIf(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                return;
            }

            Info(format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            if (format == null)
            {
                return;
            }

            log(LogLevel.Warn, format, args);
        }

        public static void WarnIf(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                return;
            }

            Warn(format, args);
        }

        public static void Error(string format, params object[] args)
        {
            if (format == null)
            {
                return;
            }

            log(LogLevel.Error, format, args);
        }

        public static void ErrorIf(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                return;
            }

            Error(format, args);
        }

        public static void Fatal(string format, params object[] args)
        {
            if (format == null)
            {
                return;
            }

            log(LogLevel.Fatal, format, args);
        }

        public static void FatalIf(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                return;
            }

            Fatal(format, args);
        }
    }
}
