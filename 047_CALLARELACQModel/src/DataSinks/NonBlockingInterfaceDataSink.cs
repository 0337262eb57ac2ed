namespace CALLAREL.ACQModel.DataSinks
{
    /// <summary>
    /// This datasink attempts to store all objects in the interface...
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class NonBlockingInterfaceDataSink<T> : BaseInterfaceDataSink<T>
    {
    }
}
