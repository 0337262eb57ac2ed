using System.Collections.Generic;

namespace CALLAREL.Web.Areas.Template.Models
{
  /// <summary>
  /// Used by Editor.cshtml in display type templates on it
  /// </summary>
  public class TemplateTypeViewModel
  {
#pragma warning disable 0108
    public int Id { get; set; }
#pragma warning restore 0108
    public string DisplayName { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// Templates of this type shown under it in the editor; may be null if not filled.
    /// </summary>
    public IEnumerable<CALLAREL.TemplateManagerModel.ViewModels.EditableTemplateViewModel> Templates { get; set; }
  }
}
