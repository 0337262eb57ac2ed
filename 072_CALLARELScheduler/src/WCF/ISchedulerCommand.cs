using System.ServiceModel;

namespace CALLAREL.Scheduler.Models.WCF
{
    /// <summary>
    /// Commands of the Scheduler service. Name and namespace are those of the client contract
    /// (CALLAREL.Scheduler.WCF.ISchedulerCommand), so both sides match on the wire.
    /// </summary>
    [ServiceContract(Name = "ISchedulerCommand", Namespace = "http://services.example/SchedulerService/2019/11")]
    public interface ISchedulerCommand
    {
        [OperationContract]
        void Initialize();

        [OperationContract]
        void RunTask(string name);
    }
}
