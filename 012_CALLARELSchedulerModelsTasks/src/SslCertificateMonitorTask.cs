/*
 * Requests the hub's Home/Index page so that the TLS handshake calls a static validation callback.
 * That callback decides whether the certificate is accepted and, close to expiry, emails an alert
 * through the data dissemination hub. The hub URL sits in a static field because the static
 * callback reads it, and each new instance overwrites it. Any failure in the request, the callback
 * or the email reaches Run_Internal's catch and is only logged.
 */
using NLog;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Provider;

namespace CALLAREL.Scheduler.Models.Tasks
{
    public class SslCertificateMonitorTask : BaseScheduledTask
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static string _hubUrl;
        private readonly IAppSettingsRepository _appSettingsRepository;

        public override byte Target => 3;
        public override ScheduledTime ScheduledTime { get; } = new ScheduledTime(4);
        public override TimeSpan Interval { get; } = TimeSpan.FromDays(1);

        public SslCertificateMonitorTask(IAppSettingsRepository appSettingsRepository) : base("SslCertificateMonitor")
        {
            _appSettingsRepository = appSettingsRepository;

            if(AppSettingsManager.TryReadSetting("Tasks.SslCertificateMonitor.Time", out string timeString))
                if(ScheduledTime.TryParse(timeString, out ScheduledTime time))
                    ScheduledTime = time;

            if(AppSettingsManager.TryReadSetting("Tasks.SslCertificateMonitor.Interval", out string intervalString))
                if(TimeSpan.TryParse(intervalString, out TimeSpan interval))
                    Interval = interval;

            if(!AppSettingsManager.TryReadSetting("Scheduler.HubBaseUrl", out _hubUrl))
            {
                _logger.Warn("Scheduler must have an app setting for Scheduler.HubBaseUrl in order for SslCertificateMonitorTask to execute and send emails.");
                State = ScheduledTaskState.Error;
            }
        }

        /// <summary>
        /// Checks the hub's SSL certificate and sends an email notification when it is 45 days or less from its expiration date.
        /// </summary>
        public override void Run_Internal()
        {
            if(State == ScheduledTaskState.Error)
            {
                _logger.Warn("SslCertificateMonitorTask cannot run. This is likely due to a missing configuration setting for Scheduler.HubBaseUrl.");
                return;
            }

            try
            {
                string hubUrl = _hubUrl + "/Home/Index";
                // The callback is attached to this request only, so it runs during GetResponse's
                // TLS handshake; a plain http hub URL has no certificate to check.
                HttpWebRequest webRequest = WebRequest.CreateHttp(hubUrl);
                webRequest.ServerCertificateValidationCallback += ServerCertificateValidationCallback;
                using(webRequest.GetResponse())
                {
                    webRequest.ServerCertificateValidationCallback -= ServerCertificateValidationCallback;
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error Executing CheckSSLCertificate");
            }
        }

        static bool ServerCertificateValidationCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // GetExpirationDateString returns the date as local-time text, which DateTime.Parse
            // reads back with the current culture.
            DateTime certExpiration = DateTime.Parse(cert.GetExpirationDateString());

            // d1 keeps the time of day of the expiry, since Today is midnight: an expiry 40 days
            // and 8 hours away gives 40.33 days.
            var d1 = certExpiration - DateTime.Today;
            if (d1 <= TimeSpan.FromDays(45))
            {
                // The cast truncates. 40.33 days gives 40, a multiple of 5, so mail is sent, while
                // 41.9 days gives 41 and nothing is sent. An expired certificate gives a negative
                // count, and -5 also passes.
                if ((int) d1.TotalDays % 5 ==0 ) //send email only every 5 days
                {
                    // sender is the HttpWebRequest the callback was attached to; upper-casing
                    // makes the prefix test below case-insensitive.
                    string host = (sender as HttpWebRequest).Address.Host.ToUpper();
                    if (host.StartsWith("RENVARIA"))  //Only email alert for our own hosts
                    {
                        using (var provider = new DataDisseminationProvider("Scheduler.SslCertificateMonitorTask", _hubUrl, "DataDisseminationHub"))
                        {
                            // Connect is waited on synchronously because the callback itself
                            // cannot be async.
                            AsyncHelper.RunSync(() => provider.Connect());
                            provider.SendEmail("cert.alerts@example.com", "CALLAREL - Expiring DoD Certificate", "SSL Certificate for '" + host + "' is expiring on " + certExpiration.ToShortDateString(), "cert.alerts.cc@example.com", "", false);
                        }
                    }
                }
            }

            // The expiry check runs first, so an alert can go out even for a certificate that is
            // then rejected. The thrown exception surfaces from GetResponse and is caught in
            // Run_Internal.
            if(sslPolicyErrors == SslPolicyErrors.None)
                return true;
            else
                throw new Exception("Cert Policy Errors: " + sslPolicyErrors.ToString());
                   
        }

        internal static class AsyncHelper
        {
            private static readonly TaskFactory _myTaskFactory = new TaskFactory(System.Threading.CancellationToken.None,
                TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

            /// <summary>
            /// StartNew runs func on the thread pool, away from any caller synchronization context,
            /// and Unwrap yields the inner task. GetAwaiter().GetResult() then blocks and rethrows
            /// the first exception itself rather than an AggregateException.
            /// </summary>
            public static TResult RunSync<TResult>(Func<Task<TResult>> func) { return _myTaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult(); }
            public static void RunSync(Func<Task> func) { _myTaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult(); }
        }
    }
}
