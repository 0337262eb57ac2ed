using System;

namespace CALLAREL.EventModel {
    public class EventTimer {

        public Guid ID { get; set; }

        //this helps say a timer has 60 seconds left, but to start at 90
        public TimeSpan InitialTime { get; set; }

        public string Description { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Starts inactive with a zero initial time until it is set up.
        /// </summary>
        public EventTimer() {
            this.InitialTime = TimeSpan.FromSeconds(0);
            this.IsActive = false;
        }

       
    }

}
