using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Consumer;

namespace CALLAREL.WCF.Helpers
{
    public static class WcfClientUtils
    {
        /// <summary>
        /// The arguments ACQ's NewSensorConfigurationPublished takes for a configuration delta:
        /// breaking are the modified models with an acquisition-breaking change.
        /// </summary>
        public static PublishedConfigurationArgs GetArgsFromDelta(ConfigurationDeltaModel delta)
        {
            return new PublishedConfigurationArgs
            {
                XmlReleaseId = delta.EndingReleaseID,
                Added = delta.AddedConfigModels.ToArray(),
                Deleted = delta.DeletedConfigModels.ToArray(),
                Modified = delta.ModifiedConfigModels.Keys.ToArray(),
                Breaking = delta.ModifiedConfigModels.Values.Where(m => m.HasAcqBreakingChange).Select(m => m.ModelID).ToArray()
            };
        }

        /// <summary>
        /// The services of this machine. Mono has no service control manager: there each service this
        /// app calls (the WCF clients of its config) is listed as "CALLAREL " and the endpoint name less
        /// "Command", running when its endpoint takes connections.
        /// </summary>
        public static List<(string DisplayName, string ServiceName, string Status)> GetServices()
        {
            try
            {
                return ServiceController.GetServices().Select(s => (s.DisplayName, s.ServiceName, s.Status.ToString())).ToList();
            }
            catch (NotImplementedException)
            {
                var services = new List<(string DisplayName, string ServiceName, string Status)>();
                var clients = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
                foreach (ChannelEndpointElement endpoint in clients.Endpoints)
                {
                    bool isRunning;
                    try { using (new TcpClient(endpoint.Address.Host, endpoint.Address.Port)) isRunning = true; }
                    catch (SocketException) { isRunning = false; }
                    string name = "CALLAREL " + endpoint.Name.Replace("Command", "");
                    services.Add((name, name, isRunning ? "Running" : "Stopped"));
                }
                return services;
            }
        }
    }
}
