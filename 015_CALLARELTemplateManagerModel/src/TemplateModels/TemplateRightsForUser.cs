/*
 * Pairs a user with a template and a permission id, and derives read and write rights from that
 * id.
 */
using System;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class TemplateRightsForUser
    {
        public Guid? OwnerUserID { get; set; }
        public Guid ReferencedUserID { get; set; }
        public string ReferencedUserName { get; set; }
        public Guid TemplateID { get; set; }
        public int PermissionID { get; set; }
        public string PermissionName { get; set; }
        /// <summary>
        /// PermissionID 1 gives read only and 2 gives read and write; any other value gives
        /// neither.
        /// </summary>
        public bool CanRead { get { return (PermissionID == 1 ||PermissionID==2); } }
        public bool CanWrite { get { return (PermissionID == 2); } }
    }
}
