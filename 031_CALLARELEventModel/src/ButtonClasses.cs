/*
 * Plain data classes for event buttons: a dropdown groups a list of buttons, and each button
 * carries its press-behaviour flags, a help link, a subtitle and an optional progress bar.
 */
using System;
using System.Collections.Generic;
using CALLAREL.CustomAttributes;

namespace CALLAREL.EventModel {
    public class EventButtonDropdown {

        public Guid ID {get;set;}
        public string Name {get;set;}
        public List<EventButton> Buttons {get;set;}
    }


    public class EventButton {

        public Guid ID {get;set;}
        public string Name {get;set;}
        public bool IsActive {get;set;}

        [IsHTMLDataAttribute("DefaultBackground")]
        public string DefaultBackground {get;set;}


        public bool IsMultipress {get;set;}
        public bool IsForcedOrder {get;set;}
        public bool IsRepeatingSequence {get;set;}

       
        public string HelpURL {get;set;}

        public ProgressBarDetails ProgressBar {get;set;}

        public string SubTitle {get;set;}

        public override string ToString()
        {
            // With a non-empty SubTitle, Name "Start" and SubTitle "Lap 1" give "Button: Start -
            // Lap 1"; without one only the Name is returned, with no prefix.
            if (!string.IsNullOrEmpty(this.SubTitle))
                return $"Button: {this.Name} - {this.SubTitle}";
            else
                return this.Name;
        }
        
    }

}
