/*
 * A record holding nothing but the Guid of a message definition.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class faulted_message_definition
    {
        public System.Guid faulted_message_definition_id { get; set; }
    }
}
