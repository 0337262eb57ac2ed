/*
 * Groups the latitude and longitude data field definitions of one parent message definition, which
 * is identified by its ID.
 */
using System;

namespace CALLAREL.CFEModel.Models
{
    public class LatLonDataFieldPair
    {
        public Guid ParentMessageDefID { get; set; }

        public DataFieldDefinitionModel LatitudeDataField { get; set; }

        public DataFieldDefinitionModel LongitudeDataField { get; set; }
    }
}
