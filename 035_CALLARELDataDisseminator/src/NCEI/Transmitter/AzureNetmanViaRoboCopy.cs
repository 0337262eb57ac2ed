namespace CALLAREL.DataDisseminator.NCEI.Transmitter
{
    public partial class AzureNetmanViaRoboCopy : INceiTransmitter
    {
    }
}
