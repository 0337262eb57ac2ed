/*
 * Declares the calls a client makes on the acquisition service. They query messages that were
 * ended automatically, refresh or announce a sensor configuration, start, stop and report logging,
 * feed manual message data, fault or restore reference sources, and pass a change of QAQC
 * operation.
 */
using CALLAREL.DataManager.Client.Consumer;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace CALLAREL.ACQModel.WCF
{
    /// <summary>
    /// The acquisition service's WCF contract, served by ACQCommand_WCF; the client side is
    /// CALLAREL.ACQ.WCF.IACQCommand, which carries the same name and namespace.
    /// </summary>
    [ServiceContract(Name = "IACQCommand", Namespace = "http://acquisition.example/ACQService/2017/06")]
    public interface IACQCommand
    {
        /// <summary>
        /// No operation here sets IsOneWay, so every call is request-reply and the client waits
        /// until the service returns its value or a fault.
        /// </summary>
        [OperationContract]
        IEnumerable<Guid> GetAutoTerminatedMessages();

        [OperationContract]
        bool RefreshSensorConfiguration();

        [OperationContract]
        bool ResetDataMetrics();

        [OperationContract]
        bool StartLogging();

        [OperationContract]
        bool StopLogging();

        [OperationContract]
        string GetCurrentStateOfLogging();

        [OperationContract]
        bool UpdateManualMessage(Guid msgID, string data, DateTime timestamp);

        /// <summary>
        /// The argument crosses the WCF boundary, so PublishedConfigurationArgs has to be
        /// serializable by the contract's serializer.
        /// </summary>
        [OperationContract]
        bool NewSensorConfigurationPublished(PublishedConfigurationArgs e);

        [OperationContract]
        bool FaultReferenceDataSources(IEnumerable<Guid> messageDefinitionsIds);

        [OperationContract]
        bool RestoreReferenceDataSources(IEnumerable<Guid> messageDefinitionsIds);

        /// <summary>
        /// The QAQC operation travels as a plain int.
        /// </summary>
        [OperationContract]
        bool OnQAQCOperationChange(int operation);
    }
}
