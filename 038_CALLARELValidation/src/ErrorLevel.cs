namespace CALLAREL.Validation
{
  #region ErrorLevel enum
  /// <summary>
  /// Error Level
  /// </summary>
  public enum ErrorLevel
  {
    /// <summary>
    /// Critical Errors should set IsValid = false when compiling the ValidationErrors
    /// </summary>
    Critical = 0,
    /// <summary>
    /// Validation errors that will just warn the user they need to confirm
    /// </summary>
    Error = 1,
    /// <summary>
    /// Preventative errors that will just prevent users from leaving empty values
    /// </summary>
    Warning = 2,

    // Other names the template validation uses for the same levels.
    ERROR = Error,
    ImpairsFunctionality = Error,
    WARNING = Warning,
    Warn = Warning
  }
  #endregion
}
