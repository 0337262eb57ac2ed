/*
 * Concrete meta item kinds: a sensor-bound base that holds the sensor ID, plus manual items for
 * real, integer and string values. The bounds (MinValue/MaxValue, MaxLength) are nullable and
 * marked Required, so validation reports a bound that was never set rather than silently accepting
 * zero.
 */
using CALLAREL.CustomAttributes;
using System;
using System.CodeDom;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.EventModel.MetaItems {
    public abstract class SensorMetaItem : MetaItem
    {
        [IsHTMLDataAttribute("SensorID")]
        public Guid SensorID {get;set;}


        public override string ToString() {
            if (!string.IsNullOrEmpty(this.Label))
                return $"Sensor MetaItem: {this.ID} - {this.Label}";
            else
                return this.Label;
        }
    }


    public class ManualMetaItem_Real : ManualMetaItem<double> {

        [Required]
        [IsHTMLDataAttribute("MinValue")]
        public double? MinValue { get; set; }

        [Required]
        [IsHTMLDataAttribute("MaxValue")]
        public double? MaxValue { get; set; }

        public string Format {get;set;}

    }

    public class ManualMetaItem_Integer : ManualMetaItem<int> {

        [Required]
        [IsHTMLDataAttribute("MinValue")]
        public int? MinValue { get; set; }

        [Required]
        [IsHTMLDataAttribute("MaxValue")]
        public int? MaxValue { get; set; }

        /// <summary>
        /// "n0" shows group separators and no decimals, so 12345 displays as 12,345 in an English
        /// culture.
        /// </summary>
        private string _format = "n0";
        public string Format { get { return _format; }  set { _format = value; } }

        public bool IsAutoIncrement { get; set; }

        /// <summary>
        /// The step defaults to 1 and is separate from the IsAutoIncrement flag.
        /// </summary>
        private int _incrementStep = 1;
        public int IncrementStep { get { return _incrementStep; } set { _incrementStep = value; }}
    }

    public class ManualMetaItem_String : ManualMetaItem<String>
    {
        [Required]
        [IsHTMLDataAttribute("MaxLength")]
        public int? MaxLength {get;set;}

        public string PlaceHolder { get; set; }

    }

}
