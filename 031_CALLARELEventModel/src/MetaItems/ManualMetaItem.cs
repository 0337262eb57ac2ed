/*
 * Generic base for meta items whose value a user enters, typed by T, with a default value, an
 * option list that starts empty rather than null, and a carry-over flag.
 */
using System.Collections.Generic;
using CALLAREL.CustomAttributes;
using System.ComponentModel.DataAnnotations;
using System.CodeDom;

namespace CALLAREL.EventModel.MetaItems {
    public abstract class ManualMetaItem<T> : MetaItem {

        [IsHTMLDataAttribute("DefaultValue")]
        public T DefaultValue { get; set; }

        public bool ContinueFromLastEvent { get; set; }


        public List<T> ListOfOptions { 
            get {return _listOfOptions;} 
            set { _listOfOptions = value;} 
        }
        private List<T> _listOfOptions = new List<T>();

        public override string ToString() {
            if (!string.IsNullOrEmpty(this.Label))
                return $"Manual MetaItem: {this.ID} - {this.Label}";
            else
                return this.Label;
        }

    }

}
