/*
 * Holds serial port settings: parity, stop bits and flow control are reference items, and the rest
 * are integers.
 */
using CALLAREL.CFEModel.Models;

namespace CALLAREL.CFEModel.Interfaces
{
    public interface IComPort
    {
        int ComPort { get; set; }
        RefModel Parity { get; set; }
        RefModel StopBits { get; set; }
        int BaudRate { get; set; }
        int DataBits { get; set; }
        RefModel FlowControl { get; set; }
    }
}
