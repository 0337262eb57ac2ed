namespace CALLAREL.CFEViewModels
{
    using System;

    /// <summary>
    /// Contains basic ConfigModel properties for a picker control.
    /// </summary>
    public class ConfigModelPickerViewModel
    {
        /// <summary>Gets or sets the unique ID of the referenced ConfigModel.</summary>
        public Guid ID { get; set; }

        /// <summary>Gets or sets the description of the referenced ConfigModel.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets additional help text about this item.</summary>
        public string Help { get; set; }

        /// <summary>Gets or sets text describing where the referenced model is installed.</summary>
        public string InstalledTo { get; set; }
    }
}
