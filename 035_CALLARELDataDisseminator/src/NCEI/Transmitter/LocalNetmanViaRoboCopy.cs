namespace CALLAREL.DataDisseminator.NCEI.Transmitter
{
    public partial class LocalNetmanViaRoboCopy : INceiTransmitter
    {
    }
}
