/*
 * Carries a label template's text and whether that text auto-sizes, adding these two display-named
 * properties to the shared editable template view model.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEViewModels;
using CALLAREL.CustomAttributes;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TemplateManagerModel.ViewModels
{
    public class LabelTemplateViewModel : EditableTemplateViewModel
    {
        public LabelTemplateViewModel()
        {

        }

        [Display(Name = "Label Text")]
        public string Text { get; set; }

        [Display(Name = "Auto-Size Text")]
        public bool IsAutoFit { get; set; }
    }
}
