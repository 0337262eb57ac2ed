namespace CALLAREL.CFEViewModels
{
    /// <summary>View model represting a user editable reference.</summary>
    public class UEReferenceItemViewModel : ReferenceItemViewModel
    {
        /// <summary>Gets or sets a value indicating whether this is actually the "Other" value meaning it wasn't populated from the reference model so will not be saved to the db.</summary>
        public bool IsOther { get; set; }
    }
}
