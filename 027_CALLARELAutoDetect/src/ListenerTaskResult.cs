/*
 * Plain property bag that pairs one set of interface settings with the messages received under it
 * and a flag for a failed open.
 */
#region Using/Imports

using CALLAREL.AutoDetectModel;
using System.Collections.Generic;

#endregion Using/Imports

namespace CALLAREL.AutoDetect
{
    class ListenerTaskResult
    {
        public IMessageInterfaceSettings InterfaceSettings { get; set; }

        public List<ReceivedMessage> ReceivedMessages { get; set; }

        public bool ErrorOpeningWithSettings { get; set; }
    }
}
