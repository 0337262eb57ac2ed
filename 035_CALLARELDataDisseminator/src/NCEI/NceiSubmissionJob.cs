/*
 * Adds a request time and a cancellation source to a DateInProgress record.
 */
using System;
using System.Threading;
using CALLAREL.DataDisseminationModel;

namespace CALLAREL.DataDisseminator.NCEI
{
    internal class NceiSubmissionJob : DateInProgress
    {
        public DateTime RequestedOn { get; set; }
        public CancellationTokenSource CancelToken { get; set; }
    }
}
