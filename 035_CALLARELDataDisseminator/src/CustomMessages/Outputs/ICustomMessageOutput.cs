/*
 * Contract for a message output that callers open, send text through, close and dispose, and that
 * reports its last message.
 */
using System;

namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    public interface ICustomMessageOutput
    {
        void Close();
        void Dispose();
        bool IsOpen { get; }
        void Open();
        void Send(string msg, bool? isDirty = null);
        string LastMsgValue { get; }

        DateTime LastMsgTimeStamp { get; }
    }
}
