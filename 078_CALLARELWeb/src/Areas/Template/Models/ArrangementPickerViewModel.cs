using System.Collections.Generic;
using System.Linq;
using CALLAREL.TemplateManagerModel.ViewModels;


namespace CALLAREL.Web.Areas.Template.Models
{
    /// <summary>
    /// View model used to render a list of arrangements and their screen layouts.
    /// </summary>
    public class ArrangementPickerViewModel
    {
        /// <summary>
        /// Only sets LayoutName; ScreenLayouts and Windows stay null when this overload is used on
        /// its own.
        /// </summary>
        public ArrangementPickerViewModel(string newLayoutName)
        {
            LayoutName = newLayoutName;
        }
        /// <summary>
        /// Build a usable ArrangementPickerViewModel from a list of screen layouts and widget groups.
        /// </summary>
        /// <param name="temps">List of ScreenLayoutViewModel objects summarizing available screen layout templates to choose from.</param>
        /// <param name="layoutName">Name of the layout being created or edited. Will be used as the label for the text box at the end of the list of available layouts.</param>
        /// <param name="windows">List of WidgetGroupViewModel objects representing the widgets contained in the screen layout being created or edited.</param>
        public ArrangementPickerViewModel(IEnumerable<ScreenLayoutViewModel> temps, string layoutName, IEnumerable<WidgetGroupViewModel> windows) : this(layoutName)
        {
            // Entries the user cannot view are dropped. Delete permission mirrors edit permission,
            // so a user who can edit a layout can also delete it.
            ScreenLayouts = temps.Where(x => x.CanView).Select(x => new TemplateSelectorViewModel
            {
                CanDelete = x.CanEdit,
                CanEdit = x.CanEdit,
                DeleteAction = "DeleteTemplate",
                Description = x.TemplateDescription,
                DisplayName = x.TemplateName,
                EditAction = "EditTemplate",
                Id = x.TemplateId,
                Keywords = x.TemplateKeywords,
                OwnerName = x.OwnerName
            });
            // Same mapping as ScreenLayouts, applied to widget groups. Both sequences are deferred
            // LINQ queries, so the filter runs each time the view enumerates them, and a null
            // argument throws here.
            Windows = windows.Where(x => x.CanView).Select(x => new TemplateSelectorViewModel
            {
                CanDelete = x.CanEdit,
                CanEdit = x.CanEdit,
                DeleteAction = "DeleteTemplate",
                Description = x.TemplateDescription,
                DisplayName = x.TemplateName,
                EditAction = "EditTemplate",
                Id = x.TemplateId,
                Keywords = x.TemplateKeywords,
                OwnerName = x.OwnerName
            });
        }
        /// <summary>
        /// <para>List of TemplateSelectorViewModel objects serving as summaries of available screen layout templates.</para>
        /// <para>Each summary will be displayed as a button in the list, labeled with the screen layout template name, plus an edit and/or delete button if the user has the proper permissions.</para>
        /// </summary>
        public IEnumerable<TemplateSelectorViewModel> ScreenLayouts { get; set; }
        /// <summary>
        /// Name intended for the screen layout being edited (which may or may not be blank). 
        /// Will be used as the label for the text box at the end of the list of available layouts if ScreenLayouts does not include the layout being edited.
        /// </summary>
        public string LayoutName { get; set; }
        /// <summary>
        /// List of widget group templates, serving as button labels to be used in the list of available widget groups.
        /// </summary>
        public IEnumerable<TemplateSelectorViewModel> Windows { get; set; }
    }
}
