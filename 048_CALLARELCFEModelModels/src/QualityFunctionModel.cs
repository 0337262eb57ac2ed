/*
 * Reference-table models for a quality function and its parameters. Each Load first calls the base
 * Load with id, name and description, then fills the type's own properties.
 */
using CALLAREL.CFEModel.Infrastructure;
using XmlElementName = System.Xml.Linq.XName;

namespace CALLAREL.CFEModel.Models
{
  public class QualityFunctionParameterModel : RefModel
  {
    public void Load(int id, string name, string description, QualityFunctionModel qualityFunction, short parameterPosition, string displayName, int inputCategory, bool math_field_units, int units_id, bool is_severity_dependent)
    {
      Load(id, name, description);
      QualityFunction = qualityFunction;
      ParameterPosition = parameterPosition;
      QualityInputCategoryId = inputCategory;
      ParameterName = name;
      ParameterDisplayName = displayName;
      // only comment severity and none are considered variables
      IsVariable = (inputCategory == 1 || inputCategory == 2 || inputCategory == 8);
      MatchFieldUnits = math_field_units;
      UnitsId = units_id;
      IsSeverityDependent = is_severity_dependent;
    }

    /// <summary>
    /// Only Load can set this, so it stays null on a parameter that was never loaded.
    /// </summary>
    public QualityFunctionModel QualityFunction { get; private set; }

    /// <summary>
    /// Nullable, but Load always assigns the short it receives, so it is null only before Load
    /// runs.
    /// </summary>
    public int? ParameterPosition { get; set; }

    public bool IsSeverityDependent { get; set; }

    /// <summary>
    /// Load sets neither this name nor UnitsSymbol, so both stay null until something assigns them.
    /// </summary>
    public string QualityInputCategoryName { get; set; }
    public int    QualityInputCategoryId { get; set; }
    public string ParameterName { get; set; }
    public string ParameterDisplayName { get; set; }
    public bool IsVariable { get; set; }
    public bool MatchFieldUnits { get; set; }
    public int UnitsId { get; set; }
    public string UnitsSymbol { get; set; }
  }

  public class QualityFunctionModel : RefModel
  {
    public void Load(int id, string name, string description, string functionName)
    {
      Load(id, name, description);
      FunctionName = functionName;
      // Repeats the id already given to the base Load, under its own property with a private
      // setter.
      Id = id;
    }
    public string FunctionName { get; private set; }
    public int Id { get; private set; }
  }

}
