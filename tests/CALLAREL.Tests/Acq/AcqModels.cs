using System;
using System.Linq;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.ACQModel.Messages;
using CALLAREL.IO;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.Tests.Acq
{
    /// <summary>
    /// Configuration models as the configuration editor links them (owner and owned-by
    /// relationships), over the reference rows of db/callarel.sql.
    /// </summary>
    internal static class AcqModels
    {
        internal static ReferenceModel Reference => ReferenceModel.Instance;

        internal static T Own<T>(ConfigModel owner, T child) where T : ConfigModel
        {
            child.ID = child.ID == Guid.Empty ? Guid.NewGuid() : child.ID;
            child.ShipID = 1;
            child.Relationships.Add(new RelationshipModel(owner, RelationshipType.OwnedBy));
            owner.Relationships.Add(new RelationshipModel(child, RelationshipType.Owner));
            return child;
        }

        internal static T Message<T>(SensorInterfaceModel port, T message, string label = null) where T : MessageDefinitionModel
        {
            message.DisplayName = typeof(T).Name;
            message.IsEnabled = true;
            message.TerminationCharacter = Reference.AsciiCharacters[10];
            if (message is NmeaMessageDefModel nmea)
            {
                nmea.SentenceLabel.SelectedRefModel = Reference.SentenceLabels.Values.First(s => s.Name == "Other");
                nmea.SentenceLabel.UserEnteredValue = label;
            }
            return Own(port, message);
        }

        /// <summary>A delimited (or NMEA) field at a position, of a category named in the reference rows.</summary>
        internal static DelimitedDataFieldDefModel Field(MessageDefinitionModel message, short position, string category)
        {
            var field = new DelimitedDataFieldDefModel { DataFieldPosition = position, DisplayName = category + position, IsEligibleBaseDataField = true };
            field.Category.SelectedRefModel = Reference.DataFieldCategories.Values.First(c => c.Name == category);
            field.Units.SelectedRefModel = Reference.Units[2];
            return Own(message, field);
        }

        /// <summary>A UDP broadcast interface on a local port, as ACQ creates it from its model.</summary>
        internal static NetworkInterfaceModel Port(int portNo = 0)
            => new NetworkInterfaceModel { ID = Guid.NewGuid(), ShipID = 1, DisplayName = "UDP " + portNo, IsEnabled = true, IpAddress = "127.0.0.1", PortNo = portNo,
                NetworkProtocol = Reference.NetworkProtocols.Values.First(p => p.Name == "UDP Broadcast") };

        internal static ISensorInterface Interface(SensorInterfaceModel port)
            => SensorInterfaceFactory.GenerateSensorInterface(new BlockingCALLARELInterfaceDataSink<ByteBuffer>(), port);

        /// <summary>The message of a definition as its interface holds it, with its data fields.</summary>
        internal static BaseMessage Create(MessageDefinitionModel model)
        {
            var port = (SensorInterfaceModel)model.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel;
            var message = (BaseMessage)Interface(port).Messages[model.ID];
            foreach (var field in model.DataFieldDefinitions) message.FindDataField(field.ID);
            return message;
        }
    }
}
