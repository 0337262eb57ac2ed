using System.Web;
using CALLAREL.CustomAttributes;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.CFEModel.Infrastructure;
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;

/* The purpose of the RefModel and inheriting classes is to have a simple
 * way of mapping the Ref_* tables to the model in the MVC Controller.
 * The model can then be easily passed into the view and accessed.
 */
namespace CALLAREL.CFEModel.Models
{
  public class ReferenceTemplateModel : RefModel
  {
    public RefModel TemplateType { get; private set; }
    public XDocument TemplateXml { get; private set; }
    public bool IsAutoInstallAllShips { get; private set; }
    public bool IsAutoInstallDalmeliaShips { get; private set; }
    public string Keywords { get; private set; }

    /// <summary>
    /// Binds a Ref_* template row; TemplateXml is stored as given.
    /// </summary>
    public void Load(int id, string name, string description, RefModel templateType, XDocument templateXml, bool isAutoInstallAllShips, bool isAutoInstallDalmeliaShips, string keywords)
    {
      Load(id, name, description);
      TemplateType = templateType;
      TemplateXml = templateXml;
      IsAutoInstallAllShips = isAutoInstallAllShips;
      IsAutoInstallDalmeliaShips = isAutoInstallDalmeliaShips;
      Keywords = keywords;
    }
  }

  public class UERefModel : RefModel
  {
    public bool IsOtherItem { get; private set; }

    /// <summary>
    /// IsOtherItem flags the reference entry that stands for "other" in its list.
    /// </summary>
    public void Load(int id, string name, string description, bool isOtherItem)
    {
      Load(id, name, description);
      IsOtherItem = isOtherItem;
    }
  }

  public class TimeZoneModel : RefModel
  {
    public string TimeZoneInfoID { get; private set; }

    /// <summary>
    /// timeZoneInfoID is kept as a separate string from the display name.
    /// </summary>
    public void Load(int id, string name, string description, string timeZoneInfoID)
    {
      Load(id, name, description);
      TimeZoneInfoID = timeZoneInfoID;
    }
  }
}
