/*
 * Message definition with a fixed record size. It adds a RecordSize element to the base message
 * XML and reads it back. GetCopy copies the base and message properties through helpers, then
 * copies each owned data field and links the new message and each field copy with Owner and
 * OwnedBy relationships.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
	public sealed class FixedMessageDefModel : MessageDefinitionModel
	{
		#region local variables

		private string _propRecordSizeXmlElementName;

		#endregion

		public FixedMessageDefModel()
			: base()
		{
			ConfigModelType = ConcreteType.FixedMessageDefModel;

			setXmlElementNames();
		}

		private void setXmlElementNames()
		{
			_propRecordSizeXmlElementName = _referenceModel.PropertyNameToXmlElementName["RecordSize"].Name;
		}

		public override String Name
		{
			// Uses the installed device name when present, otherwise the sensor interface name.
			// For example, device "GPS" polled at queue order 3 gives "GPS-Message-3", and the
			// same device unpolled gives "GPS-Message".
			get => (string.IsNullOrEmpty(this.InstPhysDeviceName) ? this.SensorIntName : this.InstPhysDeviceName) + "-Message" +
			       (this.IsPolled ? "-" + this.PolledQueueOrder : string.Empty);
		}

		[Required(ErrorMessage = "The Record Size is required.")]
		[Range(1, 10000, ErrorMessage = "Record Size must be between 1 and 10000.")]
		[IncludeInSearch(false, "Record Size")]
		public Int32 RecordSize { get; set; }

		public override XElement GetXml()
		{
			var msgDefEl = base.GetXml();

			// RecordSize is appended after all the base elements.
			msgDefEl.Add(new XElement(_propRecordSizeXmlElementName, this.RecordSize));

			return msgDefEl;
		}

		public override void LoadXml(XElement xml)
		{
			base.LoadXml(xml);

			RecordSize = XmlHelpers.GetInt32Value(xml, _propRecordSizeXmlElementName);
		}

		public override ConfigModel GetCopy()
		{
			FixedMessageDefModel newMessage = new FixedMessageDefModel();

			setConfigModelCopyProperties(this, newMessage);
			setMessageDefCopyProperties(this, newMessage);
			newMessage.RecordSize = this.RecordSize;

			foreach (DataFieldDefinitionModel origChild in DataFieldDefinitions)
			{
				ConfigModel modelCopy = origChild.GetCopy();

				// The parent side keeps the copy's own DisplayOrder, so field order carries over,
				// while the child's OwnedBy link uses order 0.
				RelationshipModel newParentrel = new RelationshipModel(modelCopy, RelationshipType.Owner, ((IDisplayOrderedObject)modelCopy).DisplayOrder);
				newMessage.Relationships.Add(newParentrel);

				RelationshipModel newChildRel = new RelationshipModel(newMessage, RelationshipType.OwnedBy, 0);
				modelCopy.Relationships.Add(newChildRel);
			}

			return newMessage;
		}
    }
}
