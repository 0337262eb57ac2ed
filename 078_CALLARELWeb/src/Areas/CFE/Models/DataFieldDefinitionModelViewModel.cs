using CALLAREL.CFEModel.Models;
using System;
using System.Linq;
using System.Web;

namespace CALLAREL.Web.Areas.CFE.Models
{
    /// <summary>
    /// A lightweight model used to trim up the amount of data we're having to send around the client/server for the grids.
    /// </summary>
    public class DataFieldDefinitionModelViewModel
    {
        public System.Guid Id { get; set; } //the data field model id
        public string DisplayName { get; set; } //display name of the data field
        public System.Guid BaseMessageDefId { get; set; } //id of the base message def for this data field
        public string BaseMessageDisplayName { get; set; } //the base message definition display name for this DF
        public string UnitsSymbol { get; set; } //the units symbol for this DF
        public int UnitsId { get; set; } //the units Id
        public string UnitsTypeName { get; set; } //the units type name 
        public int? DataFieldCategoryId { get; set; } //data field category id 

        public bool IsEnabled { get; set; } //is this df enabled?

        public DataFieldDefinitionModelViewModel(DataFieldDefinitionModel model, bool useDisplayNamesForCfeIdent = true)
        {
            // A missing units selection falls back to the symbol and id of the reference "none"
            // units. UnitsTypeName stays null in that case.
            var selectedUnits = model.Units.SelectedRefModel as UnitsModel;
            var unitsSymbol = selectedUnits?.Symbol ?? CALLAREL.CFEModel.Models.ReferenceModel.Instance.NoneTimeUnits().Symbol;
            var unitsId = selectedUnits?.ID ?? CALLAREL.CFEModel.Models.ReferenceModel.Instance.NoneTimeUnits().ID;
            var unitsTypeName = selectedUnits?.UnitsType.Name;
            var dfCat = model.Category.SelectedRefModel as DataFieldCatModel;
            // Only the first data-field-to-message relationship is used. Without one,
            // BaseMessageDefId stays Guid.Empty and the display name stays null.
            var df2MsgRel = model.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy);
            var relatedMessageDef = df2MsgRel?.RelatedConfigModel as MessageDefinitionModel;
            Id = model.ID;
            UnitsSymbol = unitsSymbol;
            UnitsId = unitsId;
            UnitsTypeName = unitsTypeName;
            // When display names are turned off, the internal Name is shown instead.
            DisplayName = useDisplayNamesForCfeIdent ? model.DisplayName : model.Name;
            if (relatedMessageDef != null)
            {
                BaseMessageDefId = relatedMessageDef.ID;
                BaseMessageDisplayName = relatedMessageDef.DisplayName;
            }
            // Null here means no category is selected.
            DataFieldCategoryId = dfCat != null ? dfCat.DataFieldCatId : new Nullable<int>();
            IsEnabled = model.IsEnabledAllOwners;
        }
    }
}
