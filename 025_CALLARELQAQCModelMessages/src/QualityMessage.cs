/*
 * QualityMessage turns a quality definition into typed data fields, then handles each incoming raw
 * message. For each message it builds a QualityMessageObservation, stores it as CurrentValue,
 * parses a separate clone, and copies each parsed observation into the data field with the same
 * configuration ID. Listeners then receive the clone through MessageUpdated on a background task.
 * Update calls Parser.Parse, so Parser must already exist; SetupMessage creates it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.ACQModel.Messages;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQCModel.Messages
{
  public class QualityMessage : BaseMessage
  {
    /// <summary>
    /// When SourceDataFields is set, a new list of their configuration IDs is built on every get,
    /// and an empty SourceDataFields gives an empty list. Only a null SourceDataFields falls back
    /// to the IDs gathered in SetupMessage.
    /// </summary>
    public List<Guid> SourceDF_IDs
    {
      get
      {
        var result = SourceDataFields?
          .Select(curSDF => curSDF.DetailedConfiguration.ID)
          .ToList();

        return result ?? _sourceDF_IDs;
      }
    }

    private List<Guid> _sourceDF_IDs = new List<Guid>();
    private QualityDefinition _qualityDefinition;

    public List<IDataField> SourceDataFields { get; set; }
    public DateTime LastTrigger { get; set; }
    public decimal LastMessageId { get; set; }
    public TimeSpan Duration { get; set; }

    public event EventHandler<DateTime> TimeoutUpdated;
    public event EventHandler<QualityMessageObservation> MessageUpdated;

    /// <summary>
    /// Each entry in QualityDatafields adds one data field, in the definition's order, with the
    /// type chosen by category. Other and any unlisted category both become TextDataField.
    /// </summary>
    public QualityMessage(QualityDefinition qualityDefinition)
    {
      _qualityDefinition = qualityDefinition;

      DataFields = new List<IDataField>();
      foreach (var curDataField in _qualityDefinition.QualityDatafields)
      {
        if (curDataField.DataFieldCategoryId == (int)DataFieldCategories.Time)
        {
          DataFields.Add(new TimeSpanDataField { DetailedConfiguration = curDataField });
        }
        else if (curDataField.DataFieldCategoryId == (int)DataFieldCategories.OtherInteger)
        {
          DataFields.Add(new IntegerDataField { DetailedConfiguration = curDataField });
        }
        else if (curDataField.DataFieldCategoryId == (int)DataFieldCategories.OtherDouble)
        {
          DataFields.Add(new NumericDataField { DetailedConfiguration = curDataField });
        }
        else if (curDataField.DataFieldCategoryId == (int)DataFieldCategories.Other)
        {
          DataFields.Add(new TextDataField { DetailedConfiguration = curDataField });
        }
        else  // default
        {
          DataFields.Add(new TextDataField { DetailedConfiguration = curDataField });
        }
      }
      DetailedConfiguration = qualityDefinition;
    }

    /// <summary>
    /// Only forwards the time to TimeoutUpdated subscribers and changes no state here.
    /// </summary>
    public void CheckTimeout(DateTime time)
    {
      TimeoutUpdated?.Invoke(this, time);
    }

    public Guid QualityDefinitionId => _qualityDefinition.QualityDefinitionId;

    /// <summary>
    /// The definition is read again from DetailedConfiguration. If that is not a QualityDefinition,
    /// _qualityDefinition becomes null, the ID list stays empty and null is passed to
    /// MessageParser.Create.
    /// </summary>
    protected override void SetupMessage()
    {
      _qualityDefinition = DetailedConfiguration as QualityDefinition;

      _sourceDF_IDs = new List<Guid>();
      if (_qualityDefinition != null)
      {
        // One ID is taken from each quality parameter's base data field.
        var sourceDF_IDs = _qualityDefinition.QualityParameters.Select(curCalc => curCalc.ParameterBaseDataField.ParameterBaseId).Where(u => true).ToList();
        _sourceDF_IDs.AddRange(sourceDF_IDs);
      }

      // The base setup runs after the source IDs are filled and before the Parser is created.
      base.SetupMessage();

      Parser = MessageParser.Create(_qualityDefinition);
    }

    /// <summary>
    /// Returns false only when assignment tests are requested and the data does not match this
    /// definition. Otherwise it returns true, even if Update returns early because the definition
    /// is disabled.
    /// </summary>
    public bool ProcessMessage(ref string incomingData, int severity, decimal messageOrQualityLogId, DateTime timestamp, bool conductAssignmentTests = false)
    {

      if (conductAssignmentTests && !IsDefinedByThisMsgDef(incomingData, out _))
      {
        return false;
      }

      Update(incomingData, severity, messageOrQualityLogId, timestamp);

      return true;
    }

    /// <summary>
    /// Same as the shorter overload, but the trigger context is also passed through to the stored
    /// observation.
    /// </summary>
    public bool ProcessMessage(ref string incomingData, int severity, int functionId, string displayName, Guid qualityMessageId, 
        string triggerMessage, Guid triggerMessageDefId, ConcurrentDictionary<Guid, string> triggerDataFieldDefId, 
        decimal messageOrQualityLogId, DateTime timestamp, bool conductAssignmentTests = false)
    {
      if (conductAssignmentTests && !IsDefinedByThisMsgDef(incomingData, out _))
      {
        return false;
      }

      Update(incomingData, severity, messageOrQualityLogId, timestamp, functionId, displayName, qualityMessageId, triggerMessage, triggerMessageDefId, triggerDataFieldDefId);

      return true;
    }

    /// <summary>
    /// A disabled definition leaves CurrentValue and DataFields unchanged and raises no event.
    /// </summary>
    protected void Update(string rawMessage, int severity, decimal messageId, DateTime timestamp, int functionId, string displayName, Guid qualityMessageId, string triggerMessage, Guid triggerMessageDefId, ConcurrentDictionary<Guid, string> triggerDataFieldDefIds)
    {
      if (!MessageDefConfigModel.IsEnabled)
      {
        return;
      }

      // Null input becomes empty text, so TrimEnd does not fail. Trailing VALID_CONTROL_CHARS are
      // removed before the observation is stored.
      rawMessage = rawMessage ?? "";  //Nullable string substitution
      var tmpOutputObservation = new QualityMessageObservation(MsgSourceID, timestamp, rawMessage.TrimEnd(VALID_CONTROL_CHARS), messageId)
      {
        Severity = severity,
        FunctionId = functionId,
        DisplayName = displayName,
        QualityDefinitionId = qualityMessageId,
        MessageDefinitionId = triggerMessageDefId,
        TriggerDataFieldDefIds = triggerDataFieldDefIds,
        TriggerMessage = triggerMessage
      };
      // CurrentValue keeps the original observation. The parser and listeners get a separate
      // cloned object.
      var cloneOfCurrentValue = (QualityMessageObservation)tmpOutputObservation.Clone();

      CurrentValue = tmpOutputObservation;

      // Parse the data
      var observations = Parser.Parse(cloneOfCurrentValue);

      // Plumb the resultant observations back to our required fields
      if (observations.Length > 0)
      {
        foreach (var curRequiredDF in DataFields)
        {
          // The first parsed observation whose source Id equals this field's configured ID wins. A
          // field with no match keeps its previous value.
          var curObservationMatch = observations.FirstOrDefault(curObs => curObs.Source.Id == curRequiredDF.DetailedConfiguration.ID);
          if (curObservationMatch != null)
          {
            curRequiredDF.CurrentValue = curObservationMatch;
          }
        }
      }

      // The event is raised on the thread pool, so Update returns without waiting for handlers.
      // Handlers may still be running when the next message is processed. With no subscriber, only
      // a warning is logged.
      Task.Run(() =>
      {
        if (MessageUpdated != null)
        {
          MessageUpdated.Invoke(this, cloneOfCurrentValue);
        }
        else
        {
          _logger.Warn("Message doesn't have listener in OutputManager!");
        }
      });
    }


    /// <summary>
    /// Without trigger context, FunctionId, DisplayName and the trigger properties stay at the
    /// observation's defaults.
    /// </summary>
    protected void Update(string rawMessage, int severity, decimal messageId, DateTime timestamp)
    {
      if (!MessageDefConfigModel.IsEnabled)
      {
        return;
      }

      rawMessage = rawMessage ?? "";  //Nullable string substitution
      var tmpOutputObservation = new QualityMessageObservation(MsgSourceID, timestamp, rawMessage.TrimEnd(VALID_CONTROL_CHARS), messageId)
      {
        Severity = severity,     // Add in severity number
      };
      var cloneOfCurrentValue = (QualityMessageObservation)tmpOutputObservation.Clone();

      CurrentValue = tmpOutputObservation;

      // Parse the data
      var observations = Parser.Parse(cloneOfCurrentValue);

      // Plumb the resultant observations back to our required fields
      if (observations.Length > 0)
      {
        foreach (var curRequiredDF in DataFields)
        {
          var curObservationMatch = observations.FirstOrDefault(curObs => curObs.Source.Id == curRequiredDF.DetailedConfiguration.ID);
          if (curObservationMatch != null)
          {
            curRequiredDF.CurrentValue = curObservationMatch;
          }
        }
      }

      Task.Run(() =>
      {
        if (MessageUpdated != null)
        {
          MessageUpdated.Invoke(this, cloneOfCurrentValue);
        }
        else
        {
          _logger.Warn("Message doesn't have listener in OutputManager!");
        }
      });
    }
  }
}
