using NLog;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.ACQModel.Messages.Derived
{
    /// <summary>
    /// Abstract base class used to generically represent all types of Derived Messages.
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.BaseMessage" />
    public abstract class DerivedBaseMessage : BaseMessage
    {
        #region Public Property(s)/Member(s)
        private List<Guid> _sourceDF_IDs = new List<Guid>();
        private DerivedMessageDefModel _drvMsgConfigModel;
        /// <summary>
        /// Provides reference to the configuration model used to setup this derived message definition
        /// </summary>
        protected DerivedMessageDefModel DrvMsgConfigModel
        {
            get
            {
                return this._drvMsgConfigModel;
            }
            private set
            {
                this._drvMsgConfigModel = value;
            }
        }

        public List<IDataField> SourceDataFields { get; set; }

        /// <summary>
        /// Uses the attached source fields when they are set. Otherwise it falls back to the ids
        /// read from configuration at setup.
        /// </summary>
        public List<Guid> SourceDF_IDs
        {
            get
            {
                if(this.SourceDataFields == null)
                {
                    return this._sourceDF_IDs;
                }
                return this.SourceDataFields.Select(curSDF => curSDF.DetailedConfiguration.ID).ToList();
            }
        }
        #endregion Public Property(s)/Member(s)
        /// <summary>
        /// Method used to assign the data calculation object, by parsing the incoming configuration model into a data calculation configuration model
        /// </summary>
        protected override void SetupMessage()
        {
            // The source ids must be collected before base setup runs. A non-derived configuration
            // makes the model null and throws here.
            this._drvMsgConfigModel = this.DetailedConfiguration as DerivedMessageDefModel;
            this._sourceDF_IDs = new List<Guid>();
            IEnumerable<Guid> sourceDataFields = this._drvMsgConfigModel.CalculationParameters.Select(curCalc => curCalc.ParameterBaseDataFieldDef.ID);
            this._sourceDF_IDs.AddRange(sourceDataFields);
            base.SetupMessage();
        }

        /// <summary>
        /// Same framing as the base, but without taking the base lock.
        /// </summary>
        public override bool ProcessMessage(ref string incomingData, DateTime timestamp, bool conductAssignmentTests = false)
        {
            if (conductAssignmentTests && !this.IsDefinedByThisMsgDef(incomingData, out int countMatchedMessages))
            {
                return false;
            }

            int indexOfTerminationChar = incomingData.IndexOf(this.TerminationCharacter);

            if (indexOfTerminationChar > -1 || incomingData.Length >= this.MaxRecordSize)   // if we found a termination character or we know this is a fixed length record, and we've collected enough data already
            {
                string newMessage = "";
                if (indexOfTerminationChar > -1)    // if we found a termination character
                {
                    newMessage = incomingData.Substring(0, indexOfTerminationChar);
                    incomingData = incomingData.Remove(0, indexOfTerminationChar + 1);
                }
                else
                {
                    newMessage = incomingData;
                    incomingData = "";
                }

                this.Update(newMessage, timestamp);
                return true;
            }

            return false;
        }
    }
}
