/*
 * Contract for sending one day's data to a target folder, with progress, cancellation and outcome.
 */
using System;
using System.Threading;

namespace CALLAREL.DataDisseminator.NCEI.Transmitter
{
    public interface INceiTransmitter
    {
        NceiTransmissionResult Transmit(DateTime dayToSend, string targetFolder, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true);
    }
}
