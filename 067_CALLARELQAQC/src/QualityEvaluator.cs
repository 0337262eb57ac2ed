/*
 * Holds the field, message and calculation definitions that make up one evaluator, plus two
 * delegates through which base and derived messages are passed on. The two Add...Reference methods
 * only invoke those delegates.
 */
using System.Collections.Generic;
using CALLAREL.CFEModel.Models;
using CALLAREL.ACQ.DerivedCalculations;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Messages.Derived;

namespace CALLAREL.QAQC
{
    public class QualityEvaluator
    {
        public string Name { get; set; }
        public int Id { get; set; }
        public List<DataFieldDefinitionModel> BaseFieldModels { get; set; }
        public List<DataFieldDefinitionModel> DerivedFieldModels { get; set; }

        public List<MessageDefinitionModel> BaseFieldMessages { get; set; }
        public Dictionary<MessageDefinitionModel, List<DerivedMessageDefModel>> DerivedMessageDefModelGroups { get; set; }
        public List<DerivedMessageDefModel> DerivedMessageDefModels { get; set; }

        public AddBaseMessage AddBaseMessage;
        public AddDerivedMessage AddDerivedMessage;

        public List<StatisticalCalculationModel> StatisticalCalculationModels { get; set; }
        public List<VectorCalculationModel> VectorCalculationModels { get; set; }

        /// <summary>
        /// Throws NullReferenceException if the AddBaseMessage delegate has not been assigned;
        /// AddDerivedMessageReference behaves the same way with its delegate.
        /// </summary>
        public void AddBaseMessageReference(BaseMessage baseMessage)
        {
            AddBaseMessage(baseMessage);
        }

        public void AddDerivedMessageReference(DerivedCustomMessage derivedMessage)
        {
            AddDerivedMessage(derivedMessage);
        }
    }
}
