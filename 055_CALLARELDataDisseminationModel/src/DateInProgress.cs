/*
 * Tracks one date's progress through its package states, recording the current state and how much
 * of that state is complete.
 */
using System;

namespace CALLAREL.DataDisseminationModel
{
    public class DateInProgress
    {
        public DateTime Date { get; set; }

        public PackageState CurrentState { get; set; }
        public int PercentOfStateComplete { get; set; }
        
        public DateInProgress Clone()
        {
            // A shallow copy is enough here, because every property is a value type, so the clone
            // never shares state with the original.
            return (DateInProgress) MemberwiseClone();
        }

        public enum PackageState
        {
            Extracting,
            Packaging,
            Transferring, 
            Complete, 
            Error,
            Cancelled
        }
    }
}
