namespace CALLAREL.NetCdf.WCF {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="NetCdfExportFormat", Namespace="http://schemas.datacontract.org/2004/07/CALLAREL.NetCdf.Models")]
    public enum NetCdfExportFormat : int {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NetCDF = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RawFile = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="NetCdfExportType", Namespace="http://schemas.datacontract.org/2004/07/CALLAREL.NetCdf.Models")]
    public enum NetCdfExportType : int {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        User = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Stream = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        System = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Child = 4,
    }
}
