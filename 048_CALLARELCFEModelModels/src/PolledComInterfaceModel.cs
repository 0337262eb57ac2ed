using System;
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
	/// <summary>
	/// A communication interface that is polled at the interval given by PollingRate.
	/// </summary>
	public sealed class PolledComInterfaceModel : ComInterfaceModel
	{
		#region local variables

		private readonly string _propPollingRateXmlElementName;

		#endregion

		public PolledComInterfaceModel()
			: base()
		{
			ConfigModelType = ConcreteType.PolledComInterfaceModel;

			_propPollingRateXmlElementName = _referenceModel.PropertyNameToXmlElementName["PollingRate"].Name;
		}

		/// <summary>
		/// PollingRate is limited to between 1 and 86400.
		/// </summary>
		[Required(ErrorMessage = "The Polling Rate is required.")]
		[Range(1, 86400, ErrorMessage = "Polling Rate must be between 1 and 86400.")]
		[IncludeInSearch(false, "Polling Rate")]
		public Int32 PollingRate { get; set; }

		public override XElement GetXml()
		{
			XElement moduleIntEl = base.GetXml();

			moduleIntEl.Add(new XElement(_propPollingRateXmlElementName, this.PollingRate));

			return moduleIntEl;
		}

		public override void LoadXml(XElement xml)
		{
			base.LoadXml(xml);

			PollingRate = XmlHelpers.GetInt32Value(xml, _propPollingRateXmlElementName);
		}

		public override ConfigModel GetCopy()
		{
			PolledComInterfaceModel newSim = new PolledComInterfaceModel();

			setConfigModelCopyProperties(this, newSim);
            // The copy helpers run from the most general to the most specific, and then the
            // polling rate is set.
            setSensorInterfaceCopyProperties(this, newSim);
            setComInterfaceCopyProperties(this, newSim);
			
			newSim.PollingRate = PollingRate;

			// Each message definition is copied deep and linked both ways: Owner from the new
			// interface keeping the message's DisplayOrder, and OwnedBy back from the message with
			// order 0.
			foreach (MessageDefinitionModel origChild in MessageDefinitions)
			{
				ConfigModel modelCopy = origChild.GetCopy();

				RelationshipModel newParentrel = new RelationshipModel(modelCopy, RelationshipType.Owner, ((IDisplayOrderedObject)modelCopy).DisplayOrder);
				newSim.Relationships.Add(newParentrel);

				RelationshipModel newChildRel = new RelationshipModel(newSim, RelationshipType.OwnedBy, 0);
				modelCopy.Relationships.Add(newChildRel);
			}

			return newSim;
        }
    }
}
