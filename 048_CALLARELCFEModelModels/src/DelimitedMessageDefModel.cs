/*
 * Represents a delimited message definition. The constructor seeds one default delimiter. Name is
 * built from the device or sensor name and the polling order. Validate adds a delimiter check on
 * top of the base checks. GetCopy clones the definition together with its data field definitions
 * and links each copied field to the copy in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace CALLAREL.CFEModel.Models
{
    public sealed class DelimitedMessageDefModel : MessageDefinitionModel
    {
        public DelimitedMessageDefModel() : base()
        {
            ConfigModelType = ConcreteType.DelimitedMessageDefModel;

            // Defaults to one delimiter, the reference model's ASCII character at index 44, so a
            // new definition already passes the delimiter check in Validate.
            Delimiters = new List<AsciiCharacterModel> { _referenceModel.AsciiCharacters[44] };
        }

        public override string Name
        {
            get
            {
                // Falls back to the sensor name when no physical device name is set. For example,
                // device "B1" polled at queue order 2 gives "B1-Message-2".
                var name = (String.IsNullOrEmpty(InstPhysDeviceName) ? SensorIntName : InstPhysDeviceName) + "-Message";

                return IsPolled ? name + "-" + PolledQueueOrder : name;
            }
        }

        public override void Validate(ModelStateDictionary modelState)
        {
            base.Validate(modelState);

            // The delimiter requirement is enforced only when IsEnabledAllOwners is true.
            // Otherwise a null or empty list is accepted.
            if (IsEnabledAllOwners)
            {
                if (Delimiters == null || !Delimiters.Any())
                {
                    AddError("Delimiters", "A Field Delimiter must be specified.", ref modelState, null, false);
                }
            }
        }

        public override ConfigModel GetCopy()
        {
            var copy = new DelimitedMessageDefModel();

            setConfigModelCopyProperties(this, copy);
            setMessageDefCopyProperties(this, copy);

            foreach (var dataFieldDef in DataFieldDefinitions)
            {
                var dataFieldDefCopy = dataFieldDef.GetCopy();

                // Each copied field is attached to the copy as Owner and keeps its display order.
                // It also gets an OwnedBy link back to the copy, so the relationship can be
                // followed both ways.
                var ownerDataFieldDefRelationship = new RelationshipModel(dataFieldDefCopy, RelationshipType.Owner, ((Interfaces.IDisplayOrderedObject) dataFieldDefCopy).DisplayOrder, "");
                copy.Relationships.Add(ownerDataFieldDefRelationship);

                var ownedByRelationship = new RelationshipModel(copy, RelationshipType.OwnedBy, 0, "");
                dataFieldDefCopy.Relationships.Add(ownedByRelationship);
            }

            return copy;
        }
    }
}
