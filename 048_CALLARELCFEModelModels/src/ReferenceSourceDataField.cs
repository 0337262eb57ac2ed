/*
 * A data-field definition that takes its ConfigModelType from a given field or config and its ID
 * from an optional Guid. A copy takes its display name from the category's effective value.
 */
using System;
using CALLAREL.CFEModel.Infrastructure;
using ValidationAttributes = CALLAREL.CustomAttributes.Validation;
using CALLAREL.Validation;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace CALLAREL.CFEModel.Models
{
  public class ReferenceSourceDataField : DataFieldDefinitionModel
  {
    public ReferenceSourceDataField(DataFieldDefinitionModel dataField, Guid? dataHubSourceId)
    {
      // A null source leaves the default ConfigModelType, and a Guid with no value leaves the
      // default ID.
      if (dataField != null)
      {
        ConfigModelType = dataField.ConfigModelType;
      }
      if (dataHubSourceId.HasValue)
      {
        ID = dataHubSourceId.Value;
      }
    }
    public ReferenceSourceDataField(ConfigModel config, Guid? dataHubSourceId)
    {
      if (config != null)
      {
        ConfigModelType = config.ConfigModelType;
      }
      if (dataHubSourceId.HasValue)
      {
        ID = dataHubSourceId.Value;
      }
    }
    public override ConfigModel GetCopy()
    {
      ReferenceSourceDataField copy = new ReferenceSourceDataField(this, this.ID);
      // The copy's DisplayName comes from Category.EffectiveValue, not from this DisplayName, so
      // Category must be non-null here.
      copy.DisplayName = this.Category.EffectiveValue;
      copy.Description = this.Description;
      return copy;
    }

  }
}
