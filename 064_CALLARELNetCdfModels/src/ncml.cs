#pragma warning disable 1591

namespace CALLAREL.NetCdf.Models {
    using System.Xml.Serialization;
    using System.CodeDom.Compiler;
    using System;
    

    public enum NetCdfExportFormat {
        
        NetCDF = 1,

        RawFile = 2,
    }
    
    public enum NetCdfExportStatus {
        
        Ready = 1,
        
        Processing = 2,

        CompletedSuccessfully = 3,

        CompletedWithException = 4,

        WaitingOnChildren = 5,

        Cancelled = 6,
    }
    
    public enum NetCdfExportType {
        
        User = 1,

        Stream = 2,
        
        System = 3,

        Child = 4,
    }
    
    [GeneratedCodeAttribute("Xsd2Code", "3.4.0.21908")]
    [SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2", IsNullable=false)]
    public enum AggregationType {
        
        forecastModelRunCollection,
        
        forecastModelRunSingleCollection,
        
        joinExisting,
        
        joinNew,
        
        tiled,
        
        union,
    }
    
    [GeneratedCodeAttribute("Xsd2Code", "3.4.0.21908")]
    [SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2", IsNullable=false)]
    public enum DataType {
        
        @byte,
        
        @char,
        
        @short,
        
        @int,
        
        @long,
        
        @float,
        
        @double,
        
        String,
        
        @string,
        
        Structure,
        
        Sequence,
        
        opaque, 
        
        enum1, 
        
        enum2,
        
        enum4,
    }
    
    [GeneratedCodeAttribute("Xsd2Code", "3.4.0.21908")]
    [SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2", IsNullable=false)]
    public enum ObjectType {
        
        attribute,
        
        dimension,
        
        variable,
        
        group,
    }
    
    [GeneratedCodeAttribute("Xsd2Code", "3.4.0.21908")]
    [SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2", IncludeInSchema=false)]
    public enum ItemChoiceType {
        
        @explicit,
        
        readMetadata,
    }

    [GeneratedCodeAttribute("Xsd2Code", "3.4.0.21908")]
    [SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2", IsNullable=false)]
    public class netcdf : CALLAREL.NetCdf.Common.Helpers.CommonSerializer<netcdf> {

        [System.Xml.Serialization.XmlElementAttribute("attribute", typeof(attribute))]
        public object[] Items { get; set; }
    }

    [GeneratedCodeAttribute("Xsd2Code", "3.4.0.21908")]
    [SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.unidata.ucar.edu/namespaces/netcdf/ncml-2.2", IsNullable=false)]
    public class attribute : CALLAREL.NetCdf.Common.Helpers.CommonSerializer<attribute> {

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value { get; set; }
    }
}

#pragma warning restore 1591
