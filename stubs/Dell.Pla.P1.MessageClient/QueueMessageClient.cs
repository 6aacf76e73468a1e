// Stand-in for the telemetry SDK's queue message client that TelemetryLib.PlatinumClient drives.
// The telemetry service is not rebuilt and nothing is sent: each scheduled run (on the real Quartz
// package) only makes the data folder and checks that the configured proxy can be reached.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dell.Pla.P1.MessageClient.Exceptions;
using Quartz;
using Quartz.Impl;
using Quartz.Listener;

namespace Dell.Pla.P1.MessageClient
{
    public class QueueMessageClient
    {
        private static readonly object _sync = new object();
        private static readonly JobKey UploadJobKey = new JobKey("upload", "QueueMessageClient");
        private static readonly TimeSpan UploadInterval = TimeSpan.FromHours(1);
        private static QueueMessageClient _instance;
        private static IScheduler _scheduler;

        private MessageClientConfiguration _config;

        private QueueMessageClient(MessageClientConfiguration config)
        {
            _config = config;
        }

        public event EventHandler<ExceptionReachedEventArgs> ExceptionEvent;

        /// <summary>
        /// The process's one client, made on the first call and again after Clear.
        /// </summary>
        public static QueueMessageClient GetInstance(MessageClientConfiguration config, Func<string, string> helper)
        {
            lock (_sync)
            {
                if (_instance == null)
                {
                    if (config == null)
                    {
                        throw new ArgumentNullException(nameof(config));
                    }
                    if (string.IsNullOrEmpty(config.ApiKey) || string.IsNullOrEmpty(config.SecretKey) ||
                        string.IsNullOrEmpty(config.PlatinumFolderPath) ||
                        !Uri.TryCreate(config.WebSvcEndPoint, UriKind.Absolute, out _))
                    {
                        throw new ArgumentException("The message client configuration lacks a key, the data folder or an absolute endpoint.", nameof(config));
                    }
                    _instance = new QueueMessageClient(config);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Starts (or resumes) the process's scheduler; the upload job runs at once, then on a fixed interval.
        /// </summary>
        public void ScheduleStart()
        {
            lock (_sync)
            {
                if (_scheduler == null)
                {
                    _scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
                    _scheduler.ListenerManager.AddJobListener(new UploadFailureListener());
                }
                IJobDetail job = JobBuilder.Create<UploadJob>().WithIdentity(UploadJobKey).Build();
                ITrigger trigger = TriggerBuilder.Create().StartNow()
                    .WithSimpleSchedule(s => s.WithInterval(UploadInterval).RepeatForever()).Build();
                _scheduler.ScheduleJob(job, new[] { trigger }, true).GetAwaiter().GetResult();
                _scheduler.Start().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// No further runs until the next ScheduleStart; safe to call from inside a run.
        /// </summary>
        public void ScheduleStop()
        {
            _scheduler?.Standby().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Forgets the instance, its configuration and its handlers; a started schedule keeps running.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                if (_instance == this)
                {
                    _instance = null;
                }
                _config = null;
                ExceptionEvent = null;
            }
        }

        private static QueueMessageClient Current
        {
            get
            {
                lock (_sync)
                {
                    return _instance;
                }
            }
        }

        private void RaiseException(Exception exception)
        {
            ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(exception));
        }

        private void Upload()
        {
            MessageClientConfiguration config = _config;
            if (config == null)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(config.PlatinumFolderPath);
            }
            catch (Exception ex)
            {
                RaiseException(new FolderPathException("Cannot create the data folder " + config.PlatinumFolderPath, ex));
                return;
            }

            Uri proxyUri = config.UserProxy?.ProxyUri;
            if (proxyUri != null)
            {
                try
                {
                    using (TcpClient tcp = new TcpClient())
                    {
                        if (!tcp.ConnectAsync(proxyUri.Host, proxyUri.Port).Wait(TimeSpan.FromSeconds(config.Timeout)))
                        {
                            throw new TimeoutException("No answer from the proxy within " + config.Timeout + " seconds.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new ProxySettingException("Cannot reach the proxy " + proxyUri, ex);
                }
            }
        }

        [DisallowConcurrentExecution]
        private class UploadJob : IJob
        {
            public Task Execute(IJobExecutionContext context)
            {
                Current?.Upload();
                return Task.CompletedTask;
            }
        }

        private class UploadFailureListener : JobListenerSupport
        {
            public override string Name => "UploadFailureListener";

            public override Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, System.Threading.CancellationToken cancellationToken = default)
            {
                if (jobException != null)
                {
                    Current?.RaiseException(jobException);
                }
                return Task.CompletedTask;
            }
        }
    }
}
