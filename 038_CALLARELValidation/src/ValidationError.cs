namespace CALLAREL.Validation
{
  #region ValidationError class
  /// <summary>
  /// Validation error class
  /// This class should be extended by other applications or tools that use this library
  /// </summary>
  public class ValidationError
  {
    /// <summary>
    /// Gets or sets the name of the component
    /// </summary>
    public string ComponentName { get; set; }

    /// <summary>
    /// Gets or sets the name of the property
    /// </summary>
    public string PropertyName { get; set; }

    /// <summary>
    /// Gets or sets the level of the error
    /// </summary>
    public ErrorLevel Level { get; set; }

    /// <summary>
    /// Gets or sets a custom error message that can be used as a Friendly Name.
    /// If there is no Friendly Name defined for the property, the ErrorMessage can be displayed in the Summary instead.
    /// This is specially useful when you have property like SIN (2912W1D78159) and the error message is 
    /// You can have a ErrorMessage = "SIN must start with a number"
    /// FriendlyName = "SIN Format is invalid" 
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Gets or sets a custom error message that can be used as a Friendly Name.
    /// If there is no Friendly Name defined for the property, the ErrorMessage can be displayed in the Summary instead.
    /// This is specially useful when you have property like SIN (2912W1D78159) and the error message is 
    /// You can have a ErrorMessage = "SIN must start with a number"
    /// FriendlyName = "SIN Format is invalid" 
    /// </summary>
    public string FriendlyName { get; set; }
  }
  #endregion
}
