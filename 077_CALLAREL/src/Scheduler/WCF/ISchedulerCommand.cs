namespace CALLAREL.Scheduler.WCF {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://services.example/SchedulerService/2019/11", ConfigurationName="CALLAREL.Scheduler.WCF.ISchedulerCommand")]
    public interface ISchedulerCommand {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/SchedulerService/2019/11/ISchedulerCommand/Initialize", ReplyAction="http://services.example/SchedulerService/2019/11/ISchedulerCommand/InitializeResp" +
            "onse")]
        void Initialize();
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://services.example/SchedulerService/2019/11/ISchedulerCommand/Initialize", ReplyAction="http://services.example/SchedulerService/2019/11/ISchedulerCommand/InitializeResp" +
            "onse")]
        System.IAsyncResult BeginInitialize(System.AsyncCallback callback, object asyncState);
        
        void EndInitialize(System.IAsyncResult result);
    }
}
