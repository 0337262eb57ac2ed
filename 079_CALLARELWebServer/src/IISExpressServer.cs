/*
 * Keeps an IIS Express process running in the background for the life of the host application,
 * using the config file path passed to the constructor. StartIis stops any current process and
 * then launches a background thread that starts iisexpress.exe, copies its output to the log and
 * blocks until the process exits. When the process exits, process_Exited starts it again unless
 * StopIis set the stopping flag first. StopIis asks the process to quit by posting a quit message
 * to its top-level window through user32 calls, then releases the Process object. The static
 * fields are shared by the caller's thread, the launch thread and the thread that raises Exited.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Permissions;
using System.Threading.Tasks;
using NLog;
using System.Net.Sockets;

namespace CALLAREL.WebServer
{
    public class IISExpressServer
    {
        /// <summary>
        /// StopIis sets this while it shuts the process down, so that process_Exited does not
        /// restart it.
        /// </summary>
        static bool _serviceStopping = false;
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the current IIS Express process, or null when none is running or after StopIis.
        /// </summary>
        static Process _iisProcess;
        private static ProcessPriorityClass _processPriority = ProcessPriorityClass.Normal;
        private static string _appHostConfigFile;

        public IISExpressServer(string appHostConfigFile)
        {
            // The constructor stores the path in a static field, so every later StartIis or
            // restart uses the path from the most recent construction.
            _appHostConfigFile = appHostConfigFile;
        }

        /// <summary>
        /// Start a dedicated background thread for running the IIS Express service
        /// for as long as this process is alive, restarting it if it is already running.
        /// </summary>
        public static void StartIis()
        {
            _logger.Info("Starting the IIS Express Server");

            if (_iisProcess != null)
            {
                _logger.Debug("IIS Express process not null -- restarting.");

                StopIis();
            }

            _logger.Debug("Starting the IIS Express background thread.");

            // The thread is a background thread, so its blocking wait never keeps the host process
            // alive.
            Thread T = new Thread(startIisExpress)
            {
                IsBackground = true
            };

            T.Start();
        }
 
        /// <summary>
        /// Starts IIS Express as a desktop app
        /// </summary>
        private static void startIisExpress()
        {
            try
            {
                _logger.Info("Starting the IIS Express background process");

                // Configure the Start Info for the process
                ProcessStartInfo p = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    ErrorDialog = true,
                    LoadUserProfile = true,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    Arguments = string.Format("\"/config:{0}\"", _appHostConfigFile)
                };

                // Get the programfiles dir bitness independent
                string programfilesdir = string.IsNullOrEmpty(p.EnvironmentVariables["programfiles"]) ?
                    p.EnvironmentVariables["programfiles(x86)"] : p.EnvironmentVariables["programfiles"];

                // Guess the iisexpress path
                p.FileName = programfilesdir + "\\IIS Express\\iisexpress.exe";

                // Create the process
                _iisProcess = new Process { StartInfo = p };

                //Indicate that we want to know when the process exits
                _iisProcess.EnableRaisingEvents = true;
                _iisProcess.Exited += new EventHandler(process_Exited);
                // A null Data value marks the end of the stream, so it is not logged.
                _iisProcess.OutputDataReceived += (s, a) => { if (a.Data != null) _logger.Trace(a.Data); };
                _iisProcess.ErrorDataReceived += (s, a) => { if (a.Data != null) _logger.Trace(a.Data); };

                _logger.Debug("Starting new IIS Express process.");

                //Start IIS Express
                _iisProcess.Start();
                // PriorityClass can only be set once the process has started.
                _iisProcess.PriorityClass = _processPriority;
                // The asynchronous reads need the redirect flags set above and must begin after
                // Start.
                _iisProcess.BeginOutputReadLine();
                _iisProcess.BeginErrorReadLine();

                _logger.Info("IIS Express process running.  Awaiting process exit.");

                //synchronously block until the process exits
                _iisProcess.WaitForExit();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error encountered running the IIS Express process.");

                // StopIis's finally block disposes and nulls _iisProcess even if sending the stop
                // message throws, so a later StartIis does not try to stop the failed process.
                StopIis();
            }
            finally
            {
                _logger.Info("IIS Express process has completed.");
            }
        }

        public static void StopIis()
        {
            if (_serviceStopping || _iisProcess == null)
            {
                return;
            }

            _logger.Info("Stopping IIS Express Server");

            try
            {
                // This is set before the quit message is sent, so the Exited event that follows
                // sees it and does not restart the process.
                _serviceStopping = true;

                _logger.Trace("Sending stop message to IIS Express process.");

                //Send the Stop message to iisexpress for a clean shutdown
                sendStopMessageToProcess(_iisProcess.Id);

                _logger.Trace("Closing the IIS Express process.");

                // Close only releases the Process component's resources. The process itself ends
                // because of the quit message sent above.
                _iisProcess.Close();

                _logger.Trace("IIS Express process closed.");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error encountered stopping the IIS Express Server.");
            }
            finally
            {
                //cleanup
                _iisProcess.Dispose();
                // Clearing the flag after disposal lets a later unexpected exit trigger a restart
                // again.
                _iisProcess = null;
                _serviceStopping = false;

                _logger.Trace("IIS Express process disposed.");
            }
        }
 
        /// <summary>
        /// This finds the top-level window of the given process and sends it a stop message.
        /// This allows IISExpress to perform a proper shutdown.
        /// </summary>
        /// <param name="PID"></param>
        private static void sendStopMessageToProcess(int PID)
        {
            try
            {
                // Passing a zero handle returns the first top-level window in Z order. The loop
                // then walks every top-level window, not only those owned by this application.
                IntPtr hWnd = NativeMethods.GetTopWindow(IntPtr.Zero);

                while (hWnd != IntPtr.Zero)
                {
                    UInt32 id;
                    NativeMethods.GetWindowThreadProcessId(hWnd, out id);

                    // The int and uint are both widened to long for this comparison.
                    if (PID == id)
                    {
                        // Only the first matching window gets the message. If no window matches,
                        // nothing is sent and the process keeps running.
                        NativeMethods.PostMessage(new HandleRef(null, hWnd), 0x12, IntPtr.Zero, IntPtr.Zero); // WM_QUIT
                        return;
                    }

                    // 2 is GW_HWNDNEXT, the next window down in Z order. A zero result ends the
                    // loop.
                    hWnd = NativeMethods.GetWindow(hWnd, 2);
                }
            }
            catch (ArgumentException ex)
            {
                _logger.Error(ex, "Error encountered sending stop message to the IIS Express background process.");
            }
        }

        /// <summary>
        /// Whenever the process exits, simply start it again.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void process_Exited(object sender, EventArgs e)
        {
            _logger.Info("IIS Express process has exited.");

            // If StopIis is in progress, this exit was requested, so the handler only logs it.
            if (!_serviceStopping)
            {
                try
                {
                    _logger.Warn("IIS Express process has exited unexpectedly.");

                    _iisProcess?.Dispose();

                    // This waits half a second before relaunching, and it blocks the thread that
                    // raised the event while it waits.
                    Task.Delay(500).Wait();

                    _logger.Info("Restarting the IIS Express process.");

                    // Because the field is null, StartIis skips StopIis and only starts a new
                    // launch thread.
                    _iisProcess = null;

                    // start it again
                    StartIis();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in process_Exited");
                }
            }
        }
    }

    /// <summary>
    /// Declares the user32 functions that sendStopMessageToProcess uses to walk windows and post
    /// the quit message.
    /// </summary>
    internal class NativeMethods
    {

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool PostMessage(HandleRef hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
