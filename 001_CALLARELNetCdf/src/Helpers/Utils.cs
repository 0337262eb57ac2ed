/*
 * Small extension helpers that clamp a comparable value, empty a blocking collection and format an
 * export queue row for logs.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.NetCdf.Models;
using System;
using System.Collections.Concurrent;

namespace CALLAREL.NetCdf.Helpers
{
    public static class Utils
    {
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // The lower bound is checked first: Clamp(15, 0, 10) gives 10 and Clamp(-3, 0, 10)
            // gives 0.
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        public static void Clear<T>(this BlockingCollection<T> blockingCollection)
        {
            if (blockingCollection == null)
                throw new ArgumentNullException("blockingCollection");

            // Items are removed one at a time until Count reaches 0, so items added meanwhile are
            // drained too.
            while (blockingCollection.Count > 0)
                blockingCollection.TryTake(out _);
        }

        public static string Serialize(this netcdf_export_queue export) => $"[type: {(NetCdfExportType)export.netcdf_export_type_id}, " + 
                                                                           $"id: {export.netcdf_export_queue_id}, " +
                                                                           $"parent: {export.netcdf_export_queue_parent_id}]";
    }
}
