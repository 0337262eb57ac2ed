namespace CALLAREL.CFEViewModels
{
    using System.Collections.Generic;

    /// <summary>View model representing a UE specific category.</summary>
    public class UECategoryItemViewModel : UEReferenceItemViewModel
    {
        /// <summary>Gets or sets the list of predefined units associated with this category.</summary>
        public IEnumerable<ReferenceItemViewModel> StandardUnits { get; set; }
    }
}
