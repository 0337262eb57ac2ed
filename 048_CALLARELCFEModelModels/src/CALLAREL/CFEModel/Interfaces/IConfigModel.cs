using System;
using System.Web.Mvc;
using System.Collections.Generic;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.CFEModel.Interfaces
{
    /// <summary>
    /// This interface forces consumers to override methods that should only be provided by inheriting classes
    /// As far as I know this is still PCL compatible
    /// </summary>
    public interface IConfigModel
    {
        Guid ID { get; set; }
        string Name { get; }
        string Description { get; set; }
        string Comment { get; set; }
        ShipModel Ship { get; set; }
        string Keywords { get; set; }
        List<RelationshipModel> Relationships { get; set; }
        List<ConfigValidationError> ValidationErrors { get; set; }

        /// <summary>
        /// Adds errors to the given model state.
        /// </summary>
        void Validate(ModelStateDictionary modelState);
    }
}
