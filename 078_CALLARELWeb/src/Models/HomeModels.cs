using System.ComponentModel.DataAnnotations;

namespace CALLAREL.Web.Models
{
    /// <summary>A feedback ticket (Home/CreateTicket).</summary>
    public class DevOpsWorkItemModel
    {
        [Required]
        public string Title { get; set; }

        [Required]
        public string Description { get; set; }

        [EmailAddress]
        public string Email { get; set; }
    }

    /// <summary>One drive of a host, as /svc/GetCurrentDiskUsage reports it.</summary>
    public class DiskSpaceViewModel
    {
        public string HostName { get; set; }

        public string DriveName { get; set; }

        public long TotalSize { get; set; }

        public long FreeSpace { get; set; }
    }

    /// <summary>A CALLAREL service on this host and its state (dashboard).</summary>
    public class CallarelServicesViewModel
    {
        public string ServiceName { get; set; }

        public bool IsRunning { get; set; }

        public string Status { get; set; }
    }

    /// <summary>A tutorial video under ~/Content/videos/tutorials (Help).</summary>
    public class TutorialVideo
    {
        public string title { get; set; }

        public string poster { get; set; }

        public string source { get; set; }
    }
}
