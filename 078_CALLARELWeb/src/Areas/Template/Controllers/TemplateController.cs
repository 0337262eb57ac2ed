/*
 * Declares two enums: layout mode (Run or Edit) and layout type.
 */
namespace CALLAREL.Web.Areas.Template.Controllers
{
    public enum LayoutMode
    {
        Run,
        Edit
    }

    public enum LayoutType
    {
        Default,
        QuickViz
    }
}
