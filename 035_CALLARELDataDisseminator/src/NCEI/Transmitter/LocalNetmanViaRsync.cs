namespace CALLAREL.DataDisseminator.NCEI.Transmitter
{
    public partial class LocalNetmanViaRsync : INceiTransmitter
    {
    }
}
