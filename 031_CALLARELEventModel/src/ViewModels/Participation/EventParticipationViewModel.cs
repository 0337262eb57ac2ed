/*
 * Adds a specific event's ID and the full template view model to a template row.
 */
using CALLAREL.EventModel.ViewModels.Management;
using CALLAREL.TemplateManagerModel.ViewModels;
using System;

namespace CALLAREL.EventModel.ViewModels.Participation {
    public class EventParticipationViewModel : EventManagementViewModel {
        public Guid EventID {get;set;}
        public EventTemplateViewModel TemplateVM {get;set;} 
    }
}
