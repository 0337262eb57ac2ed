/*
 * Turns WMI device-change events into port-level insertion and removal notifications. The static
 * constructor takes a snapshot of the port names, starts one watcher for arrivals and one for
 * removals, and stops them on process exit. Each WMI event triggers a fresh query of the port
 * names, which is compared with the snapshot. PortsChanged is raised with the set difference only
 * when the two lists differ, and the snapshot is then replaced, so device events that leave the
 * port list unchanged raise nothing.
 */
using System;
using System.Linq;
using System.Management;
using System.IO.Ports;

namespace CALLAREL.IO.Serial
{
    public static class SerialPortMonitor
    {
        private static readonly object _syncRoot = new object();
        /// <summary>
        /// The port list as last seen; only RaisePortsChangedIfNecessary replaces it, under
        /// _syncRoot.
        /// </summary>
        private static string[] _previousSerialPorts;

        // Watchers
        static ManagementEventWatcher _arrivalWatcher;
        static ManagementEventWatcher _removalWatcher;

        /// <summary>
        /// PortsChanged event.
        /// </summary>
        public static event EventHandler<PortsChangedEventArgs> PortsChanged;

        /// <summary>
        /// Queries the operating system on every read; nothing is cached.
        /// </summary>
        public static string[] CurrentSerialPorts => SerialPort.GetPortNames();

        // Initializer.
        static SerialPortMonitor()
        {
            // The snapshot is taken before watching starts, so the first event is compared against
            // the ports present when the type was initialized.
            _previousSerialPorts = CurrentSerialPorts;
            StartMonitoring();

            AppDomain.CurrentDomain.ProcessExit += (o, e) => StopMonitoring();
        }

        private static void StartMonitoring()
        {
            try
            {
                // See https://docs.microsoft.com/en-us/windows/win32/wmisdk/wmi-event-arrived-using-ecmascript for host device events related to serial port status.
                var arrivalQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
                // The arrival query feeds Insertion and the removal query feeds Removal, as bound
                // below.
                var removalQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
                _arrivalWatcher = new ManagementEventWatcher(arrivalQuery);
                _removalWatcher = new ManagementEventWatcher(removalQuery);

                // Bind anonymous methods.
                _arrivalWatcher.EventArrived += (o, e) => RaisePortsChangedIfNecessary(EventType.Insertion);
                // Both watchers call the same method; only the kind of change passed in differs.
                _removalWatcher.EventArrived += (o, e) => RaisePortsChangedIfNecessary(EventType.Removal);

                // Begin watching.
                _arrivalWatcher.Start();
                _removalWatcher.Start();
            }
            catch (ManagementException ex)
            {
                // If WMI setup fails, the error is printed and no events arrive. Any watcher not
                // created stays null, which StopMonitoring checks for.
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        public static void StopMonitoring()
        {
            try
            {
                // A watcher can be null when StartMonitoring failed before creating it.
                if (_arrivalWatcher != null)
                    _arrivalWatcher.Stop();

                if (_removalWatcher != null)
                    _removalWatcher.Stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        private static void RaisePortsChangedIfNecessary(EventType eventType)
        {
            // The lock makes the read, compare and replace of the snapshot one step when both
            // watchers fire close together.
            lock (_syncRoot)
            {
                string[] currentSerialPorts = CurrentSerialPorts;

                // SequenceEqual is order-sensitive, so the same names in a different order count
                // as a change; Except then yields an empty array, and the event is raised with no
                // names.
                if (!_previousSerialPorts.SequenceEqual(currentSerialPorts))
                {
                    switch(eventType)
                    {
                        case EventType.Insertion:
                            // For example, previous {COM1} and current {COM1, COM4} give {COM4}.
                            string[] arrivedSerialPorts = currentSerialPorts.Except(_previousSerialPorts).ToArray();
                            PortsChanged?.Invoke(null, new PortsChangedEventArgs(eventType, arrivedSerialPorts));
                            break;

                        case EventType.Removal:
                            // For example, previous {COM1, COM4} and current {COM1} give {COM4}.
                            string[] removedSerialPorts = _previousSerialPorts.Except(currentSerialPorts).ToArray();
                            PortsChanged?.Invoke(null, new PortsChangedEventArgs(eventType, removedSerialPorts));
                            break;
                    }

                    // The snapshot advances only after handlers have run, and handlers run on the
                    // watcher's thread while the lock is held.
                    _previousSerialPorts = currentSerialPorts;
                }
            }
        }
    }

    /// <summary>
    /// PortsChanged event arguments.
    /// </summary>
    public class PortsChangedEventArgs : EventArgs
    {
        public EventType EventType { get; }
        /// <summary>
        /// The names that arrived or left; the array can be empty.
        /// </summary>
        public string[] SerialPorts { get; }

        public PortsChangedEventArgs(EventType eventType, string[] serialPorts)
        {
            EventType = eventType;
            SerialPorts = serialPorts;
        }
    }

    public enum EventType
    {
        Insertion,
        Removal
    }
}
