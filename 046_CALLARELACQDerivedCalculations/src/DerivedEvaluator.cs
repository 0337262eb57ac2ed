/*
 * Carries the configuration of one derived evaluator, meaning its field, message and calculation
 * model lists, along with two handler delegates. The Reference methods pass each message on to
 * whichever handler has been assigned.
 */
using System.Collections.Generic;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Messages.Derived;
using CALLAREL.ACQ.Exceptions;
using CALLAREL.CFEModel.Models;
using NLog;

namespace CALLAREL.ACQ.DerivedCalculations
{
    public delegate void AddBaseMessage(BaseMessage baseMessage);

    public delegate void AddDerivedMessage(DerivedCustomMessage derivedMessage);

    public class DerivedEvaluator
    {
        /// <summary>
        /// Both handlers must be assigned before the matching Reference method is called, because
        /// invoking a null delegate throws NullReferenceException.
        /// </summary>
        public AddBaseMessage AddBaseMessage;
        public AddDerivedMessage AddDerivedMessage;

        public string Name { get; set; }
        public int Id { get; set; }
        public List<DataFieldDefinitionModel> BaseFieldModels { get; set; }
        public List<DataFieldDefinitionModel> DerivedFieldModels { get; set; }
        public List<MessageDefinitionModel> BaseFieldMessages { get; set; }
        public Dictionary<MessageDefinitionModel, List<DerivedMessageDefModel>>DerivedMessageDefModelGroups { get; set; }
        public List<DerivedMessageDefModel> DerivedMessageDefModels { get; set; }
        public List<StatisticalCalculationModel> StatisticalCalculationModels { get; set; }
        public List<VectorCalculationModel> VectorCalculationModels { get; set; }

        /// <summary>
        /// Lets callers hand a message to the evaluator without knowing which handler is currently
        /// wired in.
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
