/*
 * Declares a message-reading contract with Open and Close calls and two fetch methods that take a
 * token and return a new token and an error flag through out parameters.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.Parsing.Observations;
using System.Collections.Generic;

namespace CALLAREL.QAQCDataRepositories.Interfaces
{
    public interface IMessageQualityRepository
    {
        void Open();
        void Close();
        ObservationSet[] GetMessageSets(string token, out string newToken, out bool error);
        List<MessageObservation> GetMessages(string token, out string newToken, out bool error);
    }
}
