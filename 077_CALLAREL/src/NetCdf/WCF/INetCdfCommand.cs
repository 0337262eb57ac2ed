namespace CALLAREL.NetCdf.WCF {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://services.example/ACQService/2017/06", ConfigurationName="CALLAREL.NetCdf.WCF.INetCdfCommand")]
    public interface INetCdfCommand {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/ACQService/2017/06/INetCdfCommand/StreamObservation", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/StreamObservationResp" +
            "onse")]
        bool StreamObservation(MessageContract observation);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://services.example/ACQService/2017/06/INetCdfCommand/StreamObservation", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/StreamObservationResp" +
            "onse")]
        System.IAsyncResult BeginStreamObservation(MessageContract observation, System.AsyncCallback callback, object asyncState);
        
        bool EndStreamObservation(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/ACQService/2017/06/INetCdfCommand/CreateExportJob", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/CreateExportJobRespo" +
            "nse")]
        CALLAREL.NetCdf.WCF.ExportViewModel CreateExportJob(CALLAREL.NetCdf.WCF.CreateExportContract exportJob);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://services.example/ACQService/2017/06/INetCdfCommand/CreateExportJob", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/CreateExportJobRespo" +
            "nse")]
        System.IAsyncResult BeginCreateExportJob(CALLAREL.NetCdf.WCF.CreateExportContract exportJob, System.AsyncCallback callback, object asyncState);
        
        CALLAREL.NetCdf.WCF.ExportViewModel EndCreateExportJob(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/ACQService/2017/06/INetCdfCommand/GetExportJobProgress", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/GetExportJobProgressResp" +
            "onse")]
        System.Nullable<double> GetExportJobProgress(int id);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://services.example/ACQService/2017/06/INetCdfCommand/GetExportJobProgress", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/GetExportJobProgressResp" +
            "onse")]
        System.IAsyncResult BeginGetExportJobProgress(int id, System.AsyncCallback callback, object asyncState);
        
        System.Nullable<double> EndGetExportJobProgress(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/ACQService/2017/06/INetCdfCommand/CancelExportJob", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/CancelExportJobResp" +
            "onse")]
        bool CancelExportJob(int id);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://services.example/ACQService/2017/06/INetCdfCommand/CancelExportJob", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/CancelExportJobResp" +
            "onse")]
        System.IAsyncResult BeginCancelExportJob(int id, System.AsyncCallback callback, object asyncState);
        
        bool EndCancelExportJob(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/ACQService/2017/06/INetCdfCommand/GetExportFilePath", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/GetExportFilePathResp" +
            "onse")]
        string GetExportFilePath(int id);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://services.example/ACQService/2017/06/INetCdfCommand/GetExportFilePath", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/GetExportFilePathResp" +
            "onse")]
        System.IAsyncResult BeginGetExportFilePath(int id, System.AsyncCallback callback, object asyncState);
        
        string EndGetExportFilePath(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/ACQService/2017/06/INetCdfCommand/ExportRawFiles", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/ExportRawFilesResponse")]
        string ExportRawFiles(CALLAREL.NetCdf.WCF.RawFileExportContract exportJob);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://services.example/ACQService/2017/06/INetCdfCommand/ExportRawFiles", ReplyAction="http://services.example/ACQService/2017/06/INetCdfCommand/ExportRawFilesResponse")]
        System.IAsyncResult BeginExportRawFiles(CALLAREL.NetCdf.WCF.RawFileExportContract exportJob, System.AsyncCallback callback, object asyncState);
        
        string EndExportRawFiles(System.IAsyncResult result);
    }
}
