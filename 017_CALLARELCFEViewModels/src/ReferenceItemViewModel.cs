namespace CALLAREL.CFEViewModels
{
    using System.ComponentModel.DataAnnotations;
    using CALLAREL.CFEModel.Interfaces;
    using CALLAREL.CFEModel.Models;
    using CALLAREL.CustomAttributes.Validation;

    /// <summary>Model representing a reference item shown in a picker.</summary>
    public class ReferenceItemViewModel
    {
        private string _text;

        /// <summary>Gets or sets the unique key for the item.</summary>
        public int ID { get; set; }

        /// <summary>Gets or sets text to display in the picker.</summary>
        public string Text
        {
            get
            {
                return this._text;
            }

            set
            {
                this._text = value;
                
                // Help is copied from Text only when it is exactly empty; a null Help stays null,
                // and Help set before Text is kept.
                if (this.Help == string.Empty) this.Help = this._text;
            }
        }

        /// <summary>Gets or sets tootip text to show on hover.</summary>
        public string Help { get; set; }

        /// <summary>Gets or sets a value indicating whether the text should be displayed in bold to highlight a value.</summary>
        public bool DisplayBold { get; set; }
    }
}
