namespace CALLAREL.CFEModel
{
    /// <summary>
    /// Flow control (handshake) of a COM interface, by its flow_control_id in the reference data.
    /// </summary>
    public enum FlowControl
    {
        None = 1,
        RequestToSend = 2,
        XOnXOff = 3,
        RequestToSendXOnXOff = 4
    }
}
