namespace CALLAREL.DataDisseminator.NCEI.Transmitter
{
    public partial class AzureStorageViaRoboCopy : INceiTransmitter
    {
    }
}
