/*
 * Abstract base for every meta item: identity, label, label position and an editable flag;
 * ToString gives "MetaItem: ID - Label", or just the label when it is empty.
 */
using System;

namespace CALLAREL.EventModel.MetaItems {
    public abstract class MetaItem
    {
        public enum LabelPositions { Left, Right, Top, Bottom };

        public Guid ID { get; set; }
        public string Label { get; set; }

        public LabelPositions LabelPosition { get; set; }

        public bool IsEditable { get; set; }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(this.Label))
                return $"MetaItem: {this.ID} - {this.Label}";
            else
                return this.Label;
        }
    }
}
