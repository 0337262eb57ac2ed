namespace CALLAREL.AlarmModel
{
    /// <summary>
    /// The alert AlarmProvider sends and AlarmConsumer receives through the hub's SendAlert;
    /// no caller reads or sets any of its members.
    /// </summary>
    public class AlarmMessage
    {
    }
}
