/*
 * Pairs an item of any type with an integer display position.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class SelectionOption<T>
    {
        public int DisplayOrder { get; set; }

        public T Item { get; set; }

    }
}
