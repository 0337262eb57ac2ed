/*
 * Compares the free space of each ready fixed drive with a percentage threshold. For each drive
 * below it, an alert email is sent through the data dissemination hub. Run_Internal blocks on each
 * alert before moving to the next drive and catches failures per drive, so one bad drive or failed
 * email does not stop the rest.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Provider;

namespace CALLAREL.Scheduler.Models.Tasks
{
    public class DiskSpaceMonitorTask : BaseScheduledTask
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly string _hubUrl;
        private readonly IAppSettingsRepository _appSettingsRepository;

        public override byte Target => 7;
        public override ScheduledTime ScheduledTime { get; } = new ScheduledTime(3);
        public override TimeSpan Interval { get; } = TimeSpan.FromDays(1);
        /// <summary>
        /// Value in percent, from 0 to 100, compared with free space as a share of total size.
        /// </summary>
        public double Threshold { get; } = 20;

        public DiskSpaceMonitorTask(IAppSettingsRepository appSettingsRepository) : base("DiskSpaceMonitor")
        {
            _appSettingsRepository = appSettingsRepository;

            if(AppSettingsManager.TryReadSetting("Tasks.DiskSpaceMonitor.Time", out string timeString))
                if(ScheduledTime.TryParse(timeString, out ScheduledTime time))
                    ScheduledTime = time;

            if(AppSettingsManager.TryReadSetting("Tasks.DiskSpaceMonitor.Interval", out string intervalString))
                if(TimeSpan.TryParse(intervalString, out TimeSpan interval))
                    Interval = interval;

            // The value is parsed with the current culture. A value that is not a number or lies
            // outside 0..100 is ignored: "15.5" sets 15.5, while "150" leaves 20.
            if(AppSettingsManager.TryReadSetting("Tasks.DiskSpaceMonitor.Threshold", out string thresholdString))
                if(Double.TryParse(thresholdString, out double threshold))
                    if(threshold >= 0 && threshold <= 100)
                        Threshold = threshold;

            // Without a hub URL no email can be sent, so the task is put in Error.
            if(!AppSettingsManager.TryReadSetting("Scheduler.HubBaseUrl", out _hubUrl))
            {
                _logger.Warn("Scheduler must have an app setting for Scheduler.HubBaseUrl in order for DiskSpaceMonitorTask to execute and send emails.");
                State = ScheduledTaskState.Error;
            }
        }

        public override void Run_Internal()
        {
            if(State == ScheduledTaskState.Error)
            {
                _logger.Warn("DiskSpaceMonitorTask cannot run. This is likely due to a missing configuration setting for Scheduler.HubBaseUrl.");
                return;
            }

            // Only fixed drives are considered; network, removable and optical drives are skipped.
            DriveInfo[] localDrives = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed).ToArray();
            foreach(var drive in localDrives)
            {
                try
                {
                    if(!drive.IsReady) { continue; }

                    // Example: 40 GB free of 500 GB gives 8.0 percent, below the default 20, so an
                    // alert is sent.
                    double percentageFree = ((double) 100 * drive.TotalFreeSpace) / drive.TotalSize;
                    // Wait blocks until the email task ends. A failure surfaces as an
                    // AggregateException, caught below for this drive only.
                    if(percentageFree < Threshold)
                        Alert(drive).Wait();
                }
                catch(Exception ex)
                {
                    _logger.Error(ex, "Something went wrong when querying drive " + drive.Name);
                }
            }
        }

        private async Task Alert(DriveInfo drive)
        {
            _logger.Warn("Drive " + drive.Name + " is running low on disk space");
            // This is recomputed here rather than passed in, so it may differ slightly from the
            // value that triggered the alert.
            double percentageFree = ((double) 100 * drive.TotalFreeSpace) / drive.TotalSize;

            string subject = "Disk Usage Alert - Drive " + drive.Name + " is running low on space";
            // The 00.00 format pads to two integer digits, so 8 percent shows as 08.00.
            string body = $"This is an automated alert to let you know that drive " + drive.Name + " is running low on disk space.\r\n"
                        + $"Current free disk space is {percentageFree:00.00}% ({drive.TotalFreeSpace} bytes).";

            // A provider is created, connected and disposed for each alert. A failed connection is
            // logged and no email is sent, while an exception from SendEmailToShip propagates to
            // the caller through the awaited task.
            using(var provider = new DataDisseminationProvider("Scheduler.DiskSpaceMonitorTask", _hubUrl, "DataDisseminationHub"))
            {
                // The async lambda makes ContinueWith return a nested task; Unwrap waits for
                // SendEmailToShip to finish before the provider is disposed.
                await provider.Connect().ContinueWith(async task =>
                {
                    if(task.IsFaulted)
                    {
                        _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Dissemination Hub.");
                        return;
                    }

                    _logger.Trace("Connected to Data Dissemination Hub and sending alert email...");
                    await provider.SendEmailToShip(subject, body);
                }).Unwrap();
            }
        }
    }
}
