namespace CALLAREL.CFEViewModels
{
    using System.Collections.Generic;

    /// <summary>Model used to download a standard NMEA Message.</summary>
    public class NmeaMessageTemplateViewModel
    {
        /// <summary>Gets or sets five letter sentence label for the message.</summary>
        public string SentenceLabel { get; set; }

        /// <summary>Gets or sets a human readable message description.</summary>
        public string Description { get; set; }

        /// <summary>Gets or sets a collection of message fields that make up this message.</summary>
        public IEnumerable<NmeaDataFieldViewModel> DataFields { get; set; }
    }
}
