using CALLAREL.ACQModel.Messages;
using CALLAREL.CFEModel.Models;
using CALLAREL.QAQCModel;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCModel.Messages;
using CALLAREL.ACQ.DerivedCalculations;
using System.Collections.Generic;

namespace CALLAREL.QAQC.DerivedCalculations
{
    /// <summary>
    /// This is the class that holds the reference classes to the DataFields. They are initialized
    /// to save time since they don't need to constantly be interrogated for new data.
    /// </summary>
    public class QAQCEvaluator
    {
        /// <summary>
        /// Hook invoked by AddBaseMessageReference; it must be assigned before the first raw
        /// message arrives, since an unset delegate throws NullReferenceException.
        /// </summary>
        public AddBaseMessage AddBaseMessage;

        /// <summary>
        /// Hook invoked by AddQualityMessageReference; like AddBaseMessage, it is invoked without a
        /// null check and must be set first.
        /// </summary>
        public AddQAQCMessage AddQaqcMessage;

        /// <summary>
        /// The name of the QAQC element
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The Id of the QAQC element
        /// </summary>
        public int Id { get; set; }   

        public List<QAQCBaseModel> BaseFieldModels { get; set; }

        public List<DataFieldDefinitionModel> QAQCFieldModels { get; set; }

        public List<MessageDefinitionModel> BaseFieldMessages { get; set; }

        /// <summary>
        /// Keyed by MessageDefinitionModel instance, so lookups match by that type's equality,
        /// which is reference equality unless the type overrides it.
        /// </summary>
        public Dictionary<MessageDefinitionModel, List<QualityDefinition>> QualityDefinitionGroups { get; set; }

        /// <summary>
        /// Uses the same keying as QualityDefinitionGroups, so lookups need the same message
        /// definition instances.
        /// </summary>
        public Dictionary<MessageDefinitionModel, List<QualityDefinition>> QualityDefinitionsToConstruct { get; set; }

        /// <summary>
        /// This holds all of the QualityDefinition information.
        /// </summary>
        public List<QualityDefinition> QualityDefinitions { get; set; }      

        /// <summary>
        /// This holds all of the statistical calculations to be done for a datafield.
        /// </summary>
        public List<StatisticalCalculationModel> StatisticalCalculationModels { get; set; }

        /// <summary>
        /// This holds all of the vector calculations to be done for a datafield.
        /// </summary>
        public List<VectorCalculationModel> VectorCalculationModels { get; set; }

        #region Methods

        /// <summary>
        /// This method is called when object gets a new value and needs to pass it along.
        /// </summary>
        /// <param name="baseMessage">The BaseMessage to evaluate.</param>
        public void AddBaseMessageReference(BaseMessage baseMessage)
        {           
            // Forwards synchronously, so any exception from the hook propagates to the caller.
            AddBaseMessage(baseMessage);
        }

        /// <summary>
        /// This method is called when the object gets a new value and needs to communicate it out.
        /// </summary>
        /// <param name="qaqcMessage">The QualityMessage to communicate.</param>
        public void AddQualityMessageReference(QualityMessage qaqcMessage)
        {
            // Forwards synchronously on the caller's thread; exceptions from the hook are not
            // caught here.
            AddQaqcMessage(qaqcMessage);
        }

        #endregion
    }
}
