using System;
using System.ServiceModel;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.QAQC.Service
{
    /// <summary>
    /// The QAQC service's WCF contract, served by QAQCCommand_WCF; the client side is
    /// CALLAREL.QAQC.WCF.IQAQCCommand (077), which carries the same name and namespace.
    /// </summary>
    [ServiceContract(Name = "IQAQCCommand", Namespace = "http://services.example/QAQCService/2020/07")]
    public interface IQAQCCommand
    {
        [OperationContract]
        bool StartLogging();

        [OperationContract]
        bool StopLogging();

        [OperationContract]
        bool ACQOutputUpdate(StringObservationWCF[] observations);

        [OperationContract]
        bool UpdateQaqcDefinitionsSaved();

        [OperationContract]
        bool UpdateConfigurationPublished();

        [OperationContract]
        bool ACQErrorUpdate(string message, Exception exception);
    }
}
