/*
 * Keeps one SerialPortInterface listener per requested port name, split between an open set for
 * ports that are present and a pending set for ports that are not. Open sorts the requested names
 * against the current port list, opens the present ones, parks the rest, and then subscribes to
 * SerialPortMonitor.PortsChanged. An insertion moves a pending listener into the open set and
 * opens it. A removal disposes the open listener and parks a fresh one in its place. Every
 * listener sends its messages to SerialConsoleWriter, and Dispose also runs on process exit.
 */
using System;
using System.Collections.Concurrent;

namespace CALLAREL.IO.Serial
{
    /// <summary>
    /// Manages a collection of serial port ports and brings them in the opened state as they become available.
    /// </summary>
    public class SerialPortManager : IDisposable
    {
        /// <summary>
        /// Listeners that have been opened, keyed by port name.
        /// </summary>
        private readonly ConcurrentDictionary<string, SerialPortInterface> _serialPortListeners = new ConcurrentDictionary<string, SerialPortInterface>();
        /// <summary>
        /// Listeners that have been built but not yet opened, waiting for their port to appear.
        /// </summary>
        private readonly ConcurrentDictionary<string, SerialPortInterface> _pendingSerialPortListeners = new ConcurrentDictionary<string, SerialPortInterface>();

        public SerialPortManager()
        {
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Dispose();
        }

        private void SerialPortMonitor_PortsChanged(object sender, PortsChangedEventArgs e)
        {
            switch (e.EventType)
            {
                // A removed port is closed and returned to the pending set with a fresh listener,
                // so it is reopened when the device appears again.
                case EventType.Removal:
                    foreach (string portName in e.SerialPorts)
                    {
                        // Only names that have an open listener are handled; removal of a port
                        // that was never requested is ignored.
                        if (_serialPortListeners.TryRemove(portName, out SerialPortInterface removed))
                        {
                            removed.Dispose();
                            _pendingSerialPortListeners.TryAdd(portName, newListener(portName));
                        }
                    }

                    break;
                case EventType.Insertion:
                    foreach (string portName in e.SerialPorts)
                    {
                        // An inserted port is acted on only if its name was requested and is still
                        // pending.
                        if (_pendingSerialPortListeners.TryRemove(portName, out SerialPortInterface listener))
                        {
                            // If the name is already in the open set, TryAdd fails, so this
                            // listener is never opened, and it has already been taken out of the
                            // pending set.
                            if (_serialPortListeners.TryAdd(portName, listener))
                                listener.Open();
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Each listener forwards every received message to the shared console table.
        /// </summary>
        private static SerialPortInterface newListener(string portName)
        {
            var listener = new SerialPortInterface(portName);
            listener.MessageReceived += (s, e) =>
            {
                SerialConsoleWriter.Write(e);
            };
            return listener;
        }

        public void Open(string[] serialPortNames)
        {
            string[] availableSerialPorts = SerialPortMonitor.CurrentSerialPorts;

            foreach (string portName in serialPortNames)
            {
                var listener = newListener(portName);

                // The match uses ordinal, case-sensitive string equality, so "com3" does not match
                // "COM3".
                if (Array.Exists(availableSerialPorts, el => el == portName))
                {
                    // When a name repeats in serialPortNames, the second TryAdd fails and that
                    // extra listener is never opened.
                    if (_serialPortListeners.TryAdd(portName, listener))
                        listener.Open();
                }
                else
                {
                    _pendingSerialPortListeners.TryAdd(portName, listener);
                }
            }

            // The subscription is made only after the initial sorting, so changes are applied on
            // top of the sets built above.
            SerialPortMonitor.PortsChanged += SerialPortMonitor_PortsChanged;
        }

        public void Close()
        {
            // Unsubscribing first stops the handler from moving listeners between the sets while
            // they are torn down.
            SerialPortMonitor.PortsChanged -= SerialPortMonitor_PortsChanged;

            // Only open listeners are disposed here; pending ones were never opened and are simply
            // cleared.
            foreach (var listener in _serialPortListeners)
                listener.Value.Dispose();

            _serialPortListeners.Clear();
            _pendingSerialPortListeners.Clear();
        }

        #region IDisposable Interface Implementation

        /// <summary>
        /// Boolean indicating that the instance has been disposed
        /// </summary>
        private bool _disposed = false;

        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose, such as an explicit call followed by the one at process exit,
            // does nothing.
            if (_disposed)
                return;

            if (disposing)
            {
                Close();
            }

            _disposed = true; // indicate that disposing/cleanup has completed successfully
        }
        #endregion
    }
}
