/*
 * Template listing row: template ID and name, counts of running events and participants,
 * description and the current user's access level; Name appears with the "Template" display label.
 */
using CALLAREL.TemplateManagerModel.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;
using static CALLAREL.EventModel.WCF.Participant;

namespace CALLAREL.EventModel.ViewModels.Management
{
    public class EventManagementViewModel
    {
        public Guid TemplateID { get; set; }

        //Field must be "Name" in order for the CALLARELTable to display correctly. 
        [Display(Name="Template")]
        public string Name { get; set; }

        [Display(Name="Active/Running")]
        public int NumberActive { get; set; }

        [Display(Name="Participants")]
        public int Participants { get; set; }

        public string Description { get; set; }

        public EventPriviledgeLevel UsersAccessLevel {get;set;}
    }
}
