/*
 * Plain holder that pairs a role's Guid identifier with its name and has no behavior.
 */
using System;
using System.Web;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEModel.Infrastructure;


namespace CALLAREL.CFEModel.Models
{
  public class RoleModel
  {
    public Guid RoleID { get; set; }
    public string RoleName { get; set; }
  }
}
