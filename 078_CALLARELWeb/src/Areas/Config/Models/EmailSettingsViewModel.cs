/*
 * Holds mail server settings for the Config views. The app token and password are write-only
 * strings that are turned into SecureString on assignment. Their getters return null, so the plain
 * text is never read back from this model.
 */
using System.ComponentModel.DataAnnotations;
using System.Security;
using RENVARIA.Common.Encryption;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class EmailSettingsViewModel
    {
        public bool IsDALMELIAVessel
        {
            get
            {
                // This value is read live from the ReferenceModel singleton's current ship and is
                // not stored in the model.
                return ReferenceModel.Instance.CurrentShip.IsDALMELIAVessel;
            }
        }

        public int Port { get; set; }

        public string Host { get; set; }

        public string AppToken
        {
            get { return null; }
            set
            {
                SecureAppToken = value == null ? null : value.ConvertToSecureString();
            }
        }

        public SecureString SecureAppToken { get; set; }

        public string Username { get; set; }

        public string Password
        {
            get { return null; }
            set
            {
                SecurePassword = value == null ? null : value.ConvertToSecureString();
            }
        }

        public SecureString SecurePassword { get; set; }

        public string EmailFolder { get; set; }
    }
}
