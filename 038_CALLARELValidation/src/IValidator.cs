using System.Collections.Generic;

namespace CALLAREL.Validation
{
  #region IValidator interface
  /// <summary>
  /// Validator interface
  /// </summary>
  public interface IValidator<T>
  {
    /// <summary>
    /// Gets the number of critical errors
    /// </summary>
    int CriticalErrorCount { get; }
    /// <summary>
    /// Gets the number of errors
    /// </summary>
    int ErrorCount { get; }
    /// <summary>
    /// Gets the number of warnings
    /// </summary>
    int WarningCount { get; }
    /// <summary>
    /// Validates the current object
    /// </summary>
    /// <returns>List of Validation Errors</returns>
    List<T> Validate();
  }
  #endregion
}
