/*
 * Font settings that default to size 12 and Arial; data annotation validation rejects a size
 * outside 1 to 256.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TemplateManagerModel.ViewModels.Common
{
    [Serializable]
    public class Font
    {
        [Required, DisplayName("Font Size"), Range(1, 256, ErrorMessage = "Font size must be between 1 and 256 px")]
        public int FontSize { get; set; } = 12;

        [Required, DisplayName("Font Family")]
        public string FontFamily { get; set; } = "Arial";
    }
}
