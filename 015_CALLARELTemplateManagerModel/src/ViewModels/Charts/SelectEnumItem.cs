/*
 * Pairs display text with an integer value for one dropdown entry; the type itself is not tied to
 * any particular enum.
 */
#region Using Directives


#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    /// <summary>
    /// Models a dropdown item
    /// </summary>
    public class SelectEnumItem
    {
        #region Public Properties

        public string Text { get; set; }

        public int Value { get; set; }

        #endregion Public Properties
    }
}
