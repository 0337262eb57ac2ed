/*
 * A free-text gauge label with its own font, position and color. The constructor fills Font and
 * Position with defaults, so mainly Text must be supplied for Required validation to pass.
 */
#region Using Directives

using CALLAREL.TemplateManagerModel.ViewModels.Common;
using System;
using System.ComponentModel.DataAnnotations;

#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    [Serializable]
    public class CustomLabel
    {
        public CustomLabel()
        {
            Font = new Font();
            Position = new Position();
        }

        [Required]
        public Font Font { get; set; }

        [Required]
        public Position Position { get; set; }

        [Required]
        public string Text { get; set; }

        public string Color { get; set; }
    }
}
