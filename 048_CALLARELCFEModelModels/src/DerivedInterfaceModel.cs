using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Web.Mvc;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// Sensor interface whose messages are derived from other data; its name is always the display
    /// name.
    /// </summary>
    public class DerivedInterfaceModel : SensorInterfaceModel
    {

        public DerivedInterfaceModel()
            : base()
        {
            ConfigModelType = ConcreteType.DerivedInterfaceModel;
        }

        #region Properties

        public override string Name
        {
            get { return DisplayName; }
        }

        /// <summary>
        /// This property flags whether the Derivation equation is entered by the user, as opposed 
        /// to being filled in with a string template like &lt;the&nbsp;specified&nbsp;interface&gt;.
        /// </summary>
        public bool IsEquation { get; set; }
       
        #endregion

        #region Methods

        /// <summary>
        /// Create and return a copy of this derived interface model as a ConfigModel.
        /// </summary>
        public override ConfigModel GetCopy()
        {
            var copy = new DerivedInterfaceModel();

            setConfigModelCopyProperties(this, copy);
            setSensorInterfaceCopyProperties(this, copy);

            // IsEquation is the only field beyond the shared sensor interface properties that
            // needs copying here.
            copy.IsEquation = this.IsEquation;      // copy unique properties

            // message definitions
            foreach (var msgDef in MessageDefinitions)
            {
                // Message definitions are deep-copied with two-way owner links, the owner side
                // keeping the original display order.
                var defCopy = msgDef.GetCopy();

                var ownedMsgDefRelationship = new RelationshipModel(defCopy, RelationshipType.Owner, ((IDisplayOrderedObject) defCopy).DisplayOrder, "");
                copy.Relationships.Add(ownedMsgDefRelationship);

                var ownedByRelationship = new RelationshipModel(copy, RelationshipType.OwnedBy, 0, "");
                defCopy.Relationships.Add(ownedByRelationship);
            }

            return copy;
        }
        #endregion

    }
}
