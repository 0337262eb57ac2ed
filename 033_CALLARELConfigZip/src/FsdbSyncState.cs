/*
 * Carries the result of an FSDB sync check: the ship, the client machine, the release lists on
 * each side, and which releases to push or pull, plus the success and error fields of
 * IFsdbServerCallResult. HasReleaseConflict compares the deployed and FSDB release histories.
 * GetXml writes every value, including that computed flag, into one fsdb_sync_state element.
 */
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;


namespace CALLAREL.ConfigZip
{
    public class FsdbSyncState : IFsdbServerCallResult
    {
        public FsdbSyncState() { }

        public int ShipID { get; set; }
        public string ClientMachineName { get; set; }
        public List<ReleaseStub> DeployedReleases { get; set; }
        public List<ReleaseStub> FsdbReleases { get; set; }
        public bool IsValidClient { get; set; }
        public List<ReleaseStub> ReleasesToPull { get; set; }
        public List<ReleaseStub> ReleasesToPush { get; set; }

        public bool Success { get; set; }
        public string FatalExceptionType { get; set; }
        public string FatalExceptionMessage { get; set; }
        public string ServerErrorMessage { get; set; }

        public bool HasReleaseConflict
        {
            get
            {
                //get out if either list is null - this is likley to happen on the client
                if (DeployedReleases == null || FsdbReleases == null) return false;

                // Only the shared prefix is compared, so extra releases at the end of the longer
                // list are not a conflict. Example: deployed A,B against FSDB A,B,C gives no
                // conflict; deployed A,C against FSDB A,B,C differs at index 1 and gives a
                // conflict.
                int numReleasesToCompare = DeployedReleases.Count > FsdbReleases.Count ? FsdbReleases.Count : DeployedReleases.Count;
                // Both lists are sorted by timestamp into copies, so the properties keep their own
                // order. Equal timestamps keep their original relative order because OrderBy is
                // stable.
                List<ReleaseStub> deployedReleases = DeployedReleases.OrderBy(r => r.ReleaseTimestamp).ToList();
                List<ReleaseStub> fsdbReleases = FsdbReleases.OrderBy(r => r.ReleaseTimestamp).ToList();
                for (int i = 0; i < numReleasesToCompare; i++)
                {
                    if (deployedReleases[i].XmlReleaseID != fsdbReleases[i].XmlReleaseID)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public XElement GetXml()
        {
            XElement xml = new XElement("fsdb_sync_state");
            xml.Add(new XAttribute("ship_id", ShipID));
            xml.Add(new XElement("client_machine_name", ClientMachineName));
            xml.Add(new XElement("is_valid_client", IsValidClient));
            xml.Add(new XElement("server_error_message", ServerErrorMessage));
            // Evaluated at serialization time; it reads false when either release list is null.
            xml.Add(new XElement("has_release_conflict", HasReleaseConflict));
            xml.Add(getReleaseStubCollection("deployed_releases", DeployedReleases));
            xml.Add(getReleaseStubCollection("fsdb_releases", FsdbReleases));
            xml.Add(getReleaseStubCollection("releases_to_push", ReleasesToPush));
            xml.Add(getReleaseStubCollection("releases_to_pull", ReleasesToPull));
            return xml;
        }

        private XElement getReleaseStubCollection(string elementName, List<ReleaseStub> releases)
        {
            XElement xml = new XElement(elementName);
            // A null list still yields an empty element, so all four collection elements are
            // always written.
            if (releases != null)
            {
                foreach (ReleaseStub r in releases.OrderBy(r => r.ReleaseTimestamp))
                {
                    // The ID is written in D form (hyphenated). The timestamp uses the u pattern,
                    // which appends Z without converting the value's time zone.
                    xml.Add(new XElement("release",
                        new XElement("xml_release_id", r.XmlReleaseID.ToString("D")),
                        new XElement("release_timestamp", r.ReleaseTimestamp.ToString("u"))
                        ));
                }
            }
            return xml;
        }
    }
}
