/*
 * Reference entry for a data field category. It extends UERefModel with standard units, optional
 * data hub source and units IDs, and a designator, and Load sets everything in one call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CALLAREL.CustomAttributes;

namespace CALLAREL.CFEModel.Models
{
	public class DataFieldCatModel : UERefModel
    {
        public IEnumerable<RefModel> StandardUnits { get; private set; }

        /// <summary>
        /// Both data hub IDs are nullable, so a category with no hub source keeps them null.
        /// </summary>
        public Guid? DataHubSourceID { get; private set; }
        public Int32? DataHubSourceUnitsID { get; private set; }

        public String SamosDesignator { get; private set; }

        [Title("ID"), Description("Identifier for this data field category."), Label("ID"), Required]
        public Int32 DataFieldCatId { get; private set; }


        public void Load(Int32 id, String name, String description, Boolean isOtherItem, IEnumerable<RefModel> standardUnits, Guid? dataHubSourceID, Int32? dataHubSourceUnitsID, String samosDesignator)
        {
            Load(id, name, description, isOtherItem);

            StandardUnits = standardUnits;
            DataHubSourceID = dataHubSourceID;
            DataHubSourceUnitsID = dataHubSourceUnitsID;
            SamosDesignator = samosDesignator;
            // Copies the id also passed to the base Load, so the category ID has its own annotated
            // property.
            DataFieldCatId = id;
        }
    }
}
