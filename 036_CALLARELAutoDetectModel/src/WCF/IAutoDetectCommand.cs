using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace CALLAREL.AutoDetectModel.WCF
{
    /// <summary>
    /// The sensor auto-detection service as the console hosts it (029 AutoDetectCommand_WCF over 027
    /// SensorDetector). Its name and namespace are those of the client contract
    /// CALLAREL.AutoDetect.WCF.IAutoDetectCommand, so the actions of both sides match. The two Task
    /// operations carry their name without "Async" (as .NET gives it them) and are one-way: they start
    /// detection and return, and Mono's service host cannot send a Task back as a reply.
    /// </summary>
    [ServiceContract(Name = "IAutoDetectCommand", Namespace = "http://services.example/AutoDetectService/2017/06")]
    public interface IAutoDetectCommand
    {
        [OperationContract(Name = "DetectAll", IsOneWay = true)]
        Task DetectAllAsync(bool commonSettingsOnly);

        [OperationContract]
        void StopDetection();

        [OperationContract(Name = "DetectOnInterface", IsOneWay = true)]
        Task DetectOnInterfaceAsync(string messageInterfaceName, bool commonSettingsOnly);

        [OperationContract]
        void StopDetectionOnInterface(string messageInterfaceName, Guid? lockingTemplateID);
    }
}
