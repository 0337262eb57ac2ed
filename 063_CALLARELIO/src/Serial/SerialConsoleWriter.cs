/*
 * Keeps a rolling table of the latest serial messages in the console window, redrawing it in place
 * instead of scrolling. The static constructor sets the capacity and hooks process exit, where
 * CleanUp shows the cursor again. The first Write calls Init to draw the header. Every Write then
 * enqueues the message into a bounded queue and redraws each queued row below the header, all
 * under one lock, so cursor moves from different port threads never interleave. The columns start
 * at 0 (port), 7 (timestamp) and 33 (message).
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.IO.Serial
{
    /// <summary>
    /// Simple, static class designed to help output serial port data to the console window.
    /// </summary>
    public static class SerialConsoleWriter
    {
        /// <summary>
        /// Caps both the queue size and the number of message rows drawn, so the table occupies at
        /// most rows 2 to 21.
        /// </summary>
        private static readonly int _maxMessages;
        private static readonly Queue<SerialMessage> _messageQueue;
        private static readonly object _syncRoot = new object();

        private static bool _initialized;
        private static int _messageStartLine;

        static SerialConsoleWriter()
        {
            _maxMessages = 20;
            _messageQueue = new Queue<SerialMessage>(_maxMessages);
            _initialized = false;
            _messageStartLine = 0;

            AppDomain.CurrentDomain.ProcessExit += (o, e) => CleanUp();
        }

        /// <summary>
        /// Prints the table header
        /// </summary>
        private static void Init()
        {
            Console.CursorVisible = false;
            Console.SetCursorPosition(0, 0);
            Console.Write("Port");
            Console.SetCursorPosition(7, 0);
            Console.Write("Time");
            Console.SetCursorPosition(33, 0);
            Console.Write("Message");
            Console.SetCursorPosition(0, 1);
            Console.Write(new string('-', 5));
            Console.SetCursorPosition(7, 1);
            Console.Write(new string('-', 24));
            Console.SetCursorPosition(33, 1);
            Console.Write(new string('-', 8));

            // Message rows begin under the header row and its dashed underline.
            _messageStartLine = 2;
            _initialized = true;
        }

        /// <summary>
        /// Resets the state of the console and reenables the cursor.
        /// </summary>
        private static void CleanUp()
        {
            Console.CursorVisible = true;
            _messageQueue.Clear();
            _messageStartLine = 0;
            _initialized = false;
        }

        public static void Write(SerialMessage message)
        {
            lock (_syncRoot)
            {
                if (!_initialized)
                    Init();

                // Once the queue holds 20 messages, the oldest is dropped, so the 21st message
                // evicts the first and every row shifts up by one on redraw.
                if (_messageQueue.Count == _maxMessages)
                    _messageQueue.Dequeue();

                _messageQueue.Enqueue(message);

                int row = _messageStartLine;
                foreach (SerialMessage serialMessage in _messageQueue)
                {
                    Console.SetCursorPosition(0, row);
                    // The whole row is blanked first, so a shorter message does not leave the tail
                    // of the earlier, longer text on screen.
                    Console.Write(new string(' ', Console.BufferWidth));
                    Console.SetCursorPosition(0, row);
                    Console.Write(serialMessage.ComPort);
                    Console.SetCursorPosition(7, row);
                    Console.Write(serialMessage.Timestamp.ToString(@"MM\/dd\/yyyy HH:mm:ss.fff"));

                    Console.SetCursorPosition(33, row);
                    // The width left for the message is the buffer width minus column 33. For
                    // example, a width of 120 leaves 87 characters, so a longer message is cut to
                    // 85 characters followed by "..".
                    int maxMessageLength = Console.BufferWidth - Console.CursorLeft;
                    if (maxMessageLength < serialMessage.Message.Length)
                        Console.Write(serialMessage.Message.Substring(0, maxMessageLength - 2) + "..");
                    else
                        Console.Write(serialMessage.Message);

                    row++;
                }
            }
        }
    }
}
