using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing.Models;

namespace CALLAREL.Parsing
{
    public static class ConfigurationUtils
    {
        /// <summary>
        /// Sorts newest first; each release ends 1 ms before the next newer one with a different
        /// ID. Example: releases at 10:00 and 12:00 give 12:00 to open and 10:00 to 11:59:59.999.
        /// </summary>
        public static List<DateRangeModel> GetConfigRanges(
            IEnumerable<ConfigurationReleaseModel> releases)
        {
            releases = releases.OrderByDescending(x => x.ReleaseTimestamp);
            var configRanges = new List<DateRangeModel>();
            // With no releases an empty list is returned.
            if (!releases.Any())
            {
                return configRanges;
            }

            var lastRelease = releases.First();
            DateTime? end = null;
            foreach (var r in releases)
            {
                var currentTimestamp = r.ReleaseTimestamp;
                // The newest release, and consecutive ones sharing its ID, keep an open end; an
                // older one sharing the ID of the release before it keeps that release's end.
                if (r.XmlReleaseID != lastRelease.XmlReleaseID)
                {
                    end = lastRelease.ReleaseTimestamp.AddMilliseconds(-1);
                }
                configRanges.Add(new DateRangeModel(r.XmlReleaseID, currentTimestamp, end));
                lastRelease = r;
            }

            return configRanges;
        }
    }
}
