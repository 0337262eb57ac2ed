using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.Validation
{

  #region Validation class
  /// <summary>
  /// Base validation class
  /// </summary>
  public class Validation<T> : IValidator<T> where T : ValidationError
  {

    /// <summary>
    /// Gets the number of critical errors
    /// </summary>
    public int CriticalErrorCount
    {
      get
      {
        // Each count walks the whole list, and an empty list gives zero.
        return _errors.Count(e => e.Level == ErrorLevel.Critical);
      }
    }

    /// <summary>
    /// Gets the number of errors
    /// </summary>
    public int ErrorCount
    {
      get
      {
        return _errors.Count(e => e.Level == ErrorLevel.Error);
      }
    }

    /// <summary>
    /// Gets the number of warnings
    /// </summary>
    public int WarningCount
    {
      get
      {
        return _errors.Count(e => e.Level == ErrorLevel.Warning);
      }
    }

    /// <summary>
    /// Validates the current object
    /// </summary>
    /// <returns>List of Validation Errors</returns>
    public virtual List<T> Validate()
    {
      // Returns the live list rather than a copy, so changes made by callers affect all three
      // counts.
      return _errors;
    }

    /// <summary>
    /// Subclasses add errors here; every count reads this list, so they all see the same entries.
    /// </summary>
    protected List<T> _errors = new List<T>();
  }
  #endregion

}
