/*
 * Row shape for the cleanup-target grid, filled from the cleanup manager's targets.
 */
namespace CALLAREL.Web.Areas.DataDissemination.Models
{
    public class CleanupTargetViewModel
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool DeleteData { get; set; }
    }
}
