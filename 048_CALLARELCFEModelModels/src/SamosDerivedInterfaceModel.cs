using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.Mvc;
using System.Xml.Linq;
using System.Collections.Immutable;
using CALLAREL.CustomAttributes;
using CALLAREL.CFEModel.Infrastructure;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using XmlElementName = System.Xml.Linq.XName;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Interfaces;
using ValidationAttributes = CALLAREL.CustomAttributes.Validation;
using CALLAREL.Validation;

namespace CALLAREL.CFEModel.Models
{
  public class SamosDerivedInterfaceModel : DerivedInterfaceModel
  {
    public SamosDerivedInterfaceModel() : base()
    {
      this.ConfigModelType = ConcreteType.SamosDerivedInterfaceModel;
      this.Comment         = "AUTO GENERATED - ANY USER MODIFICATIONS WILL BE OVERWRITTEN ON NEXT PUBLISH!";
      this.DisplayOrder    = 0;
      this.IsEnabled       = true;
    }

    public override void Validate(ModelStateDictionary modelState)
    {
      // The error list is reset before the enabled check, so a disabled model ends validation with
      // an empty list. base.Validate is never called.
      this.ValidationErrors = new List<ConfigValidationError>();
      List<MessageDefinitionModel> messageDefs = this.MessageDefinitions.ToList<MessageDefinitionModel>();

      if (!IsEnabled) { return; }

      foreach (MessageDefinitionModel def in messageDefs)
      {
        // Every message definition must be a DerivedMessageDefModel; any other type throws
        // InvalidCastException here.
        DerivedMessageDefModel samosMessageDef = ((DerivedMessageDefModel)def);
        List<CalculationParameterModel> messageParameters = samosMessageDef.CalculationParameters.ToList<CalculationParameterModel>();

        // Make sure all SAMOS parameters have matching IsExcludedFromSAMOS fields.
        bool inputBaseFieldsMatch = true;
        if (messageParameters.Count > 1)
        {
          // Compares each parameter with the one before it. With flags false, false, true, the
          // second pair differs and an error results. A null base field on either side of a pair
          // counts as a match.
          for (int i = 1; i <= messageParameters.Count - 1; i++)
          {
            inputBaseFieldsMatch = inputBaseFieldsMatch && 
              ((messageParameters[i - 1].ParameterBaseDataFieldDef == null ||
              messageParameters[i].ParameterBaseDataFieldDef == null ||
              messageParameters[i - 1].ParameterBaseDataFieldDef.IsExcludedFromSAMOS == messageParameters[i].ParameterBaseDataFieldDef.IsExcludedFromSAMOS));
          }
        }

        if (!inputBaseFieldsMatch) 
        {
          // At most one error per message definition, keyed by its DisplayName, however many pairs
          // differ.
          AddError(samosMessageDef.DisplayName, "SAMOS base data fields must have matching IsExcludedFromSAMOS values. See the Advanced tab for each base field.", ref modelState, null, true);
        }

      }

    }

    public override bool IsReadOnly 
    { 
      get
      {
        return true;
      }
    }

    public override ConfigModel GetCopy()
    {
      // The as cast yields null if the base copy is not a SamosDerivedInterfaceModel.
      return base.GetCopy() as SamosDerivedInterfaceModel;
    }

  }
}
