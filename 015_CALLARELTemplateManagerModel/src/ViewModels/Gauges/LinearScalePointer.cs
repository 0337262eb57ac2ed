/*
 * A pointer on a linear gauge, linked to a data field through ItemId, and drawn in black at size
 * 10 and shape 0 unless changed.
 */
using System;
using System.ComponentModel;

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    public class LinearScalePointer : IGaugePointer
    {
        #region Public Constructors

        public LinearScalePointer()
        {
            Color = "black";
            // new Guid() gives Guid.Empty, not a fresh identifier; the fieldId constructor leaves
            // Id null.
            Id = new Guid();
            Shape = 0;
            Size = 10;
        }

        public LinearScalePointer(Guid fieldId)
        {
            Color = "black";
            ItemId = fieldId;
            Shape = 0;
            Size = 10;
        }

        #endregion Public Constructors

        public Guid? Id { get; set; }

        public string DataFieldDisplayName { get; set; }

        public Guid FieldId { get; set; }

        public string FieldType { get; set; }

        public Guid ItemId { get; set; }

        public string ItemType { get; set; }

        [DisplayName("Data Field Name")]
        public string ItemDisplayName { get; set; }

        public Guid? ParentId { get; set; }

        [DisplayName("Sensor Name")]
        public string ParentDisplayName { get; set; }

        public string ItemValue { get; set; }

        public string Color { get; set; }

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; }

        public int Size { get; set; }
        public int Shape { get; set; }

        /// <summary>
        /// Returns ItemId, so pointers bound to the same field print the same text, and an unbound
        /// pointer prints Guid.Empty.
        /// </summary>
        public override string ToString()
        {
            return ItemId.ToString();
        }
    }
}
