/*
 * A needle on a radial gauge, linked to a data item through ItemId, with a black needle and cap
 * and a cap size of 0.1 unless changed.
 */
#region Using Directives

using System;
using System.ComponentModel;

#endregion Using Directives

namespace CALLAREL.TemplateManagerModel.ViewModels.Gauges
{
    /// <summary>
    /// This class represents the radial gauge pointer
    /// </summary>
    [Serializable]
    public class RadialScalePointer : IGaugePointer
    {
        #region Public Constructors

        public RadialScalePointer()
        {
            // Id is a small integer here, not a Guid: this constructor gives 1 and the one taking
            // a field gives 2. The two pointers built by RadialGaugeControl(Guid) therefore get
            // different Ids.
            Id = 1;
            Color = "black";
            CapColor = "black";
            CapSize = .1;
        }

        public RadialScalePointer(Guid id)
        {
            Id = 2;
            ItemId = id;
            Color = "black";
            CapColor = "black";
            CapSize = .1;
        }

        #endregion Public Constructors

        
        public int Id { get; set; }

        public Guid ItemId { get; set; }

        public string ItemType { get; set; }
        

        [DisplayName("Data Field Name")]
        public string ItemDisplayName { get; set; }

        public Guid? ParentId { get; set; }

        [DisplayName("Sensor Name")]
        public string ParentDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the value of a data item.
        /// </summary>
        public string ItemValue { get; set; }

        [DisplayName("Use Theme Color")]
        public bool UseThemeColor { get; set; }

        public string Color { get; set; }

        public string CapColor { get; set; }

        public double? CapSize { get; set; }

        public double? Opacity { get; set; }

        /// <summary>
        /// Returns ItemId, so an unbound pointer prints Guid.Empty.
        /// </summary>
        public override string ToString()
        {
            return ItemId.ToString();
        }
    }
}
