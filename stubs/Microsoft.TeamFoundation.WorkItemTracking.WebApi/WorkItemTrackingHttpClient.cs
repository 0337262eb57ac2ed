// Stand-in for the Azure DevOps work item client (Microsoft.TeamFoundation.WorkItemTracking.WebApi), which
// is not served here: only the members CALLAREL calls, written from its callers. No server is contacted:
// each new work item is appended as one JSON line to workitems.json in the application's data folder
// (the temp folder outside ASP.NET) and numbered after the ones already there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient : VssHttpClientBase
    {
        private const string FieldsPath = "/fields/";
        private static readonly object RecordLock = new object();

        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        /// <summary>The file the stand-in records work items in.</summary>
        public static string RecordPath =>
            Path.Combine(AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? Path.GetTempPath(), "workitems.json");

        public Task<WorkItem> CreateWorkItemAsync(JsonPatchDocument document, string project, string type)
        {
            return Task.Run(() =>
            {
                var fields = new Dictionary<string, object>();
                foreach (var operation in document)
                {
                    if (operation.Operation != Operation.Add || operation.Path?.StartsWith(FieldsPath) != true)
                        throw new ArgumentException("Unsupported patch operation " + operation.Operation + " " + operation.Path);
                    fields[operation.Path.Substring(FieldsPath.Length)] = operation.Value;
                }
                lock (RecordLock)
                {
                    var path = RecordPath;
                    var item = new WorkItem { Id = (File.Exists(path) ? File.ReadLines(path).Count() : 0) + 1, Fields = fields };
                    var record = new { item.Id, Organization = BaseAddress, Project = project, Type = type, Created = DateTime.UtcNow, item.Fields };
                    File.AppendAllText(path, JsonConvert.SerializeObject(record) + Environment.NewLine);
                    return item;
                }
            });
        }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class WorkItem
    {
        public int? Id { get; set; }

        public IDictionary<string, object> Fields { get; set; }
    }
}
