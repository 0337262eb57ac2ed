#pragma warning disable 1591

namespace CALLAREL.NetCdf.Models {
    using System.Xml.Serialization;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System;


    [GeneratedCodeAttribute("Xsd2Code", "3.4.0.21908")]
    [SerializableAttribute()]
    [DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2")]
    public class aggregationScan : CALLAREL.NetCdf.Common.Helpers.CommonSerializer<aggregationScan> {
        
        private string dateFormatMarkField;
        
        private bool enhanceField;

        private bool enhanceFieldSpecified;

        private string locationField;
        
        private string olderThanField;

        private string regExpField;

        private bool subdirsField;

        private string suffixField;

        public aggregationScan() {
            this.subdirsField = true;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string location {
            get {
                return this.locationField;
            }
            set {
                this.locationField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string regExp {
            get {
                return this.regExpField;
            }
            set {
                this.regExpField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string suffix {
            get {
                return this.suffixField;
            }
            set {
                this.suffixField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [DefaultValueAttribute(true)]
        public bool subdirs {
            get {
                return this.subdirsField;
            }
            set {
                this.subdirsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string olderThan {
            get {
                return this.olderThanField;
            }
            set {
                this.olderThanField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dateFormatMark {
            get {
                return this.dateFormatMarkField;
            }
            set {
                this.dateFormatMarkField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool enhance {
            get {
                return this.enhanceField;
            }
            set {
                this.enhanceField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enhanceSpecified {
            get {
                return this.enhanceFieldSpecified;
            }
            set {
                this.enhanceFieldSpecified = value;
            }
        }
    }
    
    [GeneratedCodeAttribute("Xsd2Code", "3.4.0.21908")]
    [SerializableAttribute()]
    [DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2")]
    public class aggregationScanFmrc : CALLAREL.NetCdf.Common.Helpers.CommonSerializer<aggregationScanFmrc> {
        
        private string forecastDateMatcherField;

        private string forecastOffsetMatcherField;

        private string locationField;

        private string olderThanField;

        private string regExpField;

        private string runDateMatcherField;

        private bool subdirsField;

        private string suffixField;

        public aggregationScanFmrc() {
            this.subdirsField = true;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string location {
            get {
                return this.locationField;
            }
            set {
                this.locationField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string regExp {
            get {
                return this.regExpField;
            }
            set {
                this.regExpField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string suffix {
            get {
                return this.suffixField;
            }
            set {
                this.suffixField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [DefaultValueAttribute(true)]
        public bool subdirs {
            get {
                return this.subdirsField;
            }
            set {
                this.subdirsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string olderThan {
            get {
                return this.olderThanField;
            }
            set {
                this.olderThanField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string runDateMatcher {
            get {
                return this.runDateMatcherField;
            }
            set {
                this.runDateMatcherField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string forecastDateMatcher {
            get {
                return this.forecastDateMatcherField;
            }
            set {
                this.forecastDateMatcherField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string forecastOffsetMatcher {
            get {
                return this.forecastOffsetMatcherField;
            }
            set {
                this.forecastOffsetMatcherField = value;
            }
        }
    }
}

#pragma warning restore 1591
