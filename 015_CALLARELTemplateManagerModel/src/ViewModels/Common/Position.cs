/*
 * Holds an element's left and top offsets as integers, both starting at zero.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TemplateManagerModel.ViewModels.Common
{
    [Serializable]
    public class Position
    {
        [Required]
        public int Left { get; set; }

        [Required]
        public int Top { get; set; }
    }
}
