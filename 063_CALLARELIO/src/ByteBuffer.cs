using System;

namespace CALLAREL.IO
{
    /// <summary>
    /// A reference type wrapper around byte[] that also records when the data was received, as per https://stackoverflow.com/a/41454350
    /// </summary>
    public class ByteBuffer
    {
        /// <summary>
        /// Holds the array itself, not a copy; callers must not reuse or change it after wrapping.
        /// </summary>
        public byte[] Buffer;

        /// <summary>
        /// The UTC timestamp indicating the moment that this buffer was received.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        public int Length => Buffer.Length;

        /// <summary>
        /// Stamps with the current UTC time, so construct it as soon as the bytes arrive.
        /// </summary>
        public ByteBuffer(byte[] buffer)
        {
            (Timestamp, Buffer) = (DateTime.UtcNow, buffer);
        }

        /// <summary>
        /// Keeps the given timestamp as is; no conversion to UTC is done.
        /// </summary>
        public ByteBuffer(byte[] buffer, DateTime timestamp)
        {
            (Timestamp, Buffer) = (timestamp, buffer);
        }

        /// <summary>
        /// Simple implicit castings as per https://stackoverflow.com/a/3728203
        /// </summary>
        public static implicit operator byte[](ByteBuffer buffer) => buffer.Buffer;
    }
}
