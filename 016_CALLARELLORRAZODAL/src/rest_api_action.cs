/*
 * Settings for a trigger action that calls a URL, using POST when is_post is true, with the data
 * to post, a retry count, a retry pause and a flag for increasing that pause.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class rest_api_action
    {
        public System.Guid trigger_action_id { get; set; }
        public bool is_post { get; set; }
        public string url { get; set; }
        public string data_to_post { get; set; }
        public bool is_retry_implemented { get; set; }
        public int retries { get; set; }
        public int retry_pause { get; set; }
        public bool is_retry_pause_increased { get; set; }
    
        public virtual trigger_action trigger_action { get; set; }
    }
}
