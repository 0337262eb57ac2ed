namespace CALLAREL.QAQC.WCF {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://services.example/QAQCService/2020/07", ConfigurationName="CALLAREL.QAQC.WCF.IQAQCCommand")]
    public interface IQAQCCommand {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/StartLogging", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/StartLoggingResponse" +
            "")]
        bool StartLogging();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/StartLogging", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/StartLoggingResponse" +
            "")]
        System.Threading.Tasks.Task<bool> StartLoggingAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/StopLogging", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/StopLoggingResponse" +
            "")]
        bool StopLogging();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/StopLogging", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/StopLoggingResponse" +
            "")]
        System.Threading.Tasks.Task<bool> StopLoggingAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/ACQOutputUpdate", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/ACQOutputUpdateResponse")]
        bool ACQOutputUpdate(CALLAREL.Parsing.Observations.StringObservationWCF[] observations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/ACQOutputUpdate", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/ACQOutputUpdateResponse")]
        System.Threading.Tasks.Task<bool> ACQOutputUpdateAsync(CALLAREL.Parsing.Observations.StringObservationWCF[] observations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/UpdateQaqcDefinitionsSaved", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/UpdateQaqcDefinitionsS" +
            "avedResponse")]
        bool UpdateQaqcDefinitionsSaved();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/UpdateQaqcDefinitionsSaved", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/UpdateQaqcDefinitionsS" +
            "avedResponse")]
        System.Threading.Tasks.Task<bool> UpdateQaqcDefinitionsSavedAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/UpdateConfigurationPublished", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/UpdateConfigurati" +
            "onPublishedResponse")]
        bool UpdateConfigurationPublished();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/UpdateConfigurationPublished", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/UpdateConfigurati" +
            "onPublishedResponse")]
        System.Threading.Tasks.Task<bool> UpdateConfigurationPublishedAsync();

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/ACQErrorUpdate", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/ACQErrorUpdateResponse")]
        bool ACQErrorUpdate(string message, System.Exception exception);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/QAQCService/2020/07/IQAQCCommand/ACQErrorUpdate", ReplyAction="http://services.example/QAQCService/2020/07/IQAQCCommand/ACQErrorUpdateResponse")]
        System.Threading.Tasks.Task<bool> ACQErrorUpdateAsync(string message, System.Exception exception);
    }
}
