/*
 * Declares the acquisition service operations this client can call. ConfigurationName ties the
 * contract to endpoint entries in the application's configuration, which is where
 * ACQCommandClient's parameterless and named constructors look.
 */
namespace CALLAREL.ACQ.WCF {
    /// <summary>
    /// Client side of the acquisition service contract (server side: CALLAREL.ACQModel.WCF.IACQCommand,
    /// same name and namespace).
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Name="IACQCommand", Namespace="http://acquisition.example/ACQService/2017/06", ConfigurationName="CALLAREL.ACQ.WCF.IACQCommand")]
    public interface IACQCommand {
        
        /// <summary>
        /// Operation names default to the method names, so each method here must keep the name of
        /// its server-side counterpart to match on the wire.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        System.Guid[] GetAutoTerminatedMessages();
        
        [System.ServiceModel.OperationContractAttribute()]
        bool RefreshSensorConfiguration();
        
        [System.ServiceModel.OperationContractAttribute()]
        bool ResetDataMetrics();
        
        [System.ServiceModel.OperationContractAttribute()]
        bool StartLogging();
        
        [System.ServiceModel.OperationContractAttribute()]
        bool StopLogging();
        
        [System.ServiceModel.OperationContractAttribute()]
        string GetCurrentStateOfLogging();
        
        /// <summary>
        /// Parameter names become element names in the request, so renaming msgID, data or
        /// timestamp here alone would break the match with the server.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool UpdateManualMessage(System.Guid msgID, string data, System.DateTime timestamp);
        
        /// <summary>
        /// The argument is serialised into the request, so PublishedConfigurationArgs must have the
        /// same serialised shape on both sides.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        bool NewSensorConfigurationPublished(CALLAREL.DataManager.Client.Consumer.PublishedConfigurationArgs e);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool FaultReferenceDataSources(System.Guid[] messageDefinitionsIds);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool RestoreReferenceDataSources(System.Guid[] messageDefinitionsIds);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool OnQAQCOperationChange(int operation);
    }
}
