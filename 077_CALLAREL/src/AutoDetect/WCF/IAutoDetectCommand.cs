/*
 * Declares the calls a client can make to start and stop sensor detection, either on all
 * interfaces or on one named interface. Both start calls are one-way, while both stop calls are
 * request-reply, so a caller of a stop call waits until the service has handled it.
 */
namespace CALLAREL.AutoDetect.WCF {
    /// <summary>
    /// Client side of the sensor auto-detection service contract (server side:
    /// CALLAREL.AutoDetectModel.WCF.IAutoDetectCommand, same name and namespace).
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Name="IAutoDetectCommand", Namespace="http://services.example/AutoDetectService/2017/06", ConfigurationName="CALLAREL.AutoDetect.WCF.IAutoDetectCommand")]
    public interface IAutoDetectCommand {
        
        /// <summary>
        /// Returns as soon as the message is sent, so an error inside the service never reaches the
        /// caller.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true)]
        void DetectAll(bool commonSettingsOnly);
        
        [System.ServiceModel.OperationContractAttribute()]
        void StopDetection();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true)]
        void DetectOnInterface(string messageInterfaceName, bool commonSettingsOnly);
        
        [System.ServiceModel.OperationContractAttribute()]
        void StopDetectionOnInterface(string messageInterfaceName, System.Nullable<System.Guid> lockingTemplateID);
    }
}
