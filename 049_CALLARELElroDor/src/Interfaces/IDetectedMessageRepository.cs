using System;
using System.Collections.Generic;
using CALLAREL.AutoDetectModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.LORRAZO.DAL;


namespace CALLAREL.ElroDor.Interfaces
{
    public interface IDetectedMessageRepository
    {
        /// <summary>
        /// Get the list of detected messages, optionally excluding ignored messages.
        /// </summary>
        /// <param name="excludeIgnored">true - exclude ignored messages</param>
        /// <returns>list of detected messages in excludeIgnored=false is passed, otherwise a list of detected messages excluding ignored messages</returns>
        List<DetectedMessage> GetDetectedMessages(bool excludeIgnored);

        /// <summary>
        /// Get all ignored detected messages.
        /// </summary>
        /// <returns>ignored detected messages</returns>
        List<DetectedMessage> GetIgnoredDetectedMessages();

        /// <summary>
        /// Add the given messages.
        /// </summary>
        /// <param name="messages">messages to add</param>
        /// <returns>number of messages added</returns>
        int AddDetectedMessages(IEnumerable<DetectedMessage> messages);

        /// <summary>
        /// Delete ALL messages from the database (usually starting over).
        /// </summary>
        void DeleteAllMessages();
        /// <summary>
        /// Overload limited to messages from the listed com ports.
        /// </summary>
        void DeleteAllMessages(int[] comPortNos);

        /// <summary>
        /// Cleanup messages, excluding ignored messages, to keep the database from getting too big.
        /// </summary>
        void CleanupMessagesExceptIgnored();

        /// <summary>
        /// Removes detected messages for one sentence label on one port.
        /// </summary>
        void DeleteNmeaMessages(int comPortNo, int sentenceLabelID);
        /// <summary>
        /// Removes messages on the port that were not recognised as a known sentence.
        /// </summary>
        void DeleteUnknownMessages(int comPortNo);

        /// <summary>
        /// Add the NMEA or unknown sample message to the list of detected messages.
        /// </summary>
        /// <param name="sensorInterface">required for SensorID and InterfaceID</param>
        /// <param name="message">message</param>
        /// <returns>number of database rows affected</returns>
        int AddFromACQ(SensorInterfaceModel sensorInterface, string message);
        /// <summary>
        /// Ignoring is time-limited by the week count; expired entries are cleared by
        /// DeleteExpiredIgnoredMessages.
        /// </summary>
        void SetMessageIgnored(int comPortNo, int sentenceLabelID, int noOfWeeks);
        void StopIgnoringMessage(int comPortNo, int sentenceLabelID);
        /// <summary>
        /// Returns the text of the newest message seen on the port.
        /// </summary>
        string GetLastDetectedMessage(int comPortNo);

        /// <summary>
        /// Get a list of ignored com ports.  This automatically removes any expired ignored ports.
        /// </summary>
        /// <returns></returns>
        List<IgnoredComPort> GetIgnoredComPorts();
        void DeleteIgnoredComPort(int comPortNo);
        void DeleteExpiredIgnoredComPorts();
        void DeleteExpiredIgnoredMessages();

        /// <summary>
        /// User ignores expire after the given weeks, unlike template locks, which are released by
        /// template ID.
        /// </summary>
        void SetPortIgnoredByUser(int comPortNo, int noOfWeeks);
        void SetPortLockedByTemplate(Guid lockingTemplateID, int comPortNo);
        /// <summary>
        /// Releases every port locked by that template in one call, since no port number is passed.
        /// </summary>
        void SetPortUnlockedByTemplate(Guid lockingTemplateID);

        void AddUpdateAutoDetectionStatus(ListenEventArgs listenDetails);
        void DeleteAutoDetectionStatus(string portName);
        /// <summary>
        /// Overload without a port name clears status for all ports.
        /// </summary>
        void DeleteAutoDetectionStatus();
        List<auto_detection_status> GetAutoDetectionStatus();
        /// <summary>
        /// Single-port lookup keyed by port name rather than com port number.
        /// </summary>
        auto_detection_status GetAutoDetectionStatus(string portName);
        /// <summary>
        /// The reason records why detection stopped on that port.
        /// </summary>
        void SetPortDetectionComplete(string portName, DetectionCompleteReason reason);
    }
}
