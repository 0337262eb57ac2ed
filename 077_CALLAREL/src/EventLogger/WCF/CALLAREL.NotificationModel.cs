namespace CALLAREL.EventLogger.WCF {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="NotificationDisplayStyle", Namespace="http://schemas.datacontract.org/2004/07/CALLAREL.NotificationModel")]
    public enum NotificationDisplayStyle : int {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NOTIFY = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        POPUPBOX = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AUDIO = 3,
    }
}
