/*
 * Shared configuration contract: a detailed configuration model, a client-request flag and a
 * nullable latest keep-alive time.
 */
using System;
using Newtonsoft.Json;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.ACQModel
{
    public interface IConfigurable
    {
        IConfigModel DetailedConfiguration
        {
            get;
            set;
        }

        bool IsRequestedByClient { get; set; }
        DateTime? LatestKeepAlive { get; set; }
    }
}
