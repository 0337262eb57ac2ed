/*
 * Progress bar settings: orientation, percent display and a range of 0 to 100 unless Min or Max is
 * set.
 */
using System;

namespace CALLAREL.EventModel {
    public class ProgressBarDetails {

        public Guid ID { get; set; }

        public string Description { get; set; }

        public bool IsHorizontal {get;set;}

        public bool IsPercent { get; set; }

        private int _min = 0;
        public int Min { get {return _min;} set {_min = value;}}

        private int _max = 100;
        public int Max { get {return _max;} set {_max = value;}}

        public int CurrentValue {get;set;}
        

    }

}
