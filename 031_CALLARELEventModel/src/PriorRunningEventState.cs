/*
 * Groups a running event with its template view model and an XML document that holds its earlier
 * state.
 */
using System.Linq.Expressions;
using CALLAREL.TemplateManagerModel;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.EventModel.WCF;
using System.Xml.Linq;

namespace CALLAREL.EventModel {
    public class PriorRunningEventState {

        public CALLARELEvent EventItem { get; set; }

        public EventTemplateViewModel ViewModel {get; set;}

        public XDocument PriorState { get; set; }
    }
}
