/*
 * Plain data for one window in a screen layout: its id, title, included template, order, and
 * integer position and size. It has no behavior.
 */
using System;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class ScreenLayoutWindow
    {
        public Guid WindowId { get; set; }
        public string Title { get; set; }
        public Guid TemplateToInclude { get; set; }
        public int Order { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }
}
