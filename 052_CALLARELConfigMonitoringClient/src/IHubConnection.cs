/*
 * Minimal contract for hub connections: address, hub name, and disposal.
 */
using System;
using System.Collections.Concurrent;

namespace CALLAREL.ConfigMonitoring.Client
{
    public interface IHubConnection: IDisposable
    {
        string HubURL { get; }
        string Name { get; }
    }
}
