/*
 * Configures a message selector view by deriving a filter field name and client-side handler
 * expressions from the constructor's name and selector arguments.
 */
using System;

namespace CALLAREL.Web.Areas.Template.Models
{
    public class MessageSelectorViewModel
    {
        public MessageSelectorViewModel(string name, string selector)
        {
            Name = name;
            Selector = selector;
            // For example, the name msg gives msgsearchText.
            NameFilter = name + "searchText";
            // An empty selector leaves every handler string null; a null selector still enters
            // this branch because null is not equal to String.Empty.
            if(selector != String.Empty)
            {
                OnDataBound = selector + ".OnTreeDataBound";
                OnChange = selector + ".OnChangeSelection";
                OnCollapse = selector + ".OnTreeCollapseOrExpand";
                OnExpand = selector + ".OnTreeCollapseOrExpand";
                // OnFilter and Index are call expressions, while the other handlers are bare
                // function references.
                OnFilter = selector + ".OnFilter()";
                Index = selector + ".CalcParamIndex(data)";
            }
        }

        public string Name { get; set; }
        public string NameFilter { get; set; }
        public int MessageTypeIdFilter { get; set; }
        public int DataTypeIdFilter { get; set; }
        public string Selector { get; set; }
        public string OnFilter { get; set; }
        public string OnChange { get; set; }
        public string Index { get; set; }
        public string OnCheckboxClick { get; set; }
        public string OnDataBound { get; set; }
        public string OnCollapse { get; set; }
        public string OnExpand { get; set; }
        public Int32? TreeListHeight { get; set; }
    }
}
