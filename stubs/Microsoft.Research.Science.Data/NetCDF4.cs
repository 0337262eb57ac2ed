// Stand-in for Scientific DataSet's NetCDF-4 provider (Microsoft.Research.Science.Data.NetCDF4), which is
// not served here: only the members CALLAREL calls, written from its callers. It writes NetCDF-4 files
// through the system's libnetcdf (Debian package libnetcdf19), which is not thread-safe: its calls from all
// data sets are made one at a time. Every new dimension is unlimited; string metadata becomes text
// attributes and string variables NC_STRING.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Research.Science.Data.NetCDF4
{
    public enum DeflateLevel
    {
        /// <summary>Data is stored uncompressed.</summary>
        Off
    }

    public class NetCDFUri : DataSetUri
    {
        public string FileName
        {
            get => GetParameterValue("file");
            set => SetParameterValue("file", value);
        }

        public ResourceOpenMode OpenMode { get; set; }

        public DeflateLevel Deflate { get; set; }
    }

    public class NetCDFDataSet : DataSet
    {
        /// <summary>
        /// Only these five .NET types map to a NetCDF type here, so a variable or metadata value of
        /// any other type, such as float or short, throws NotSupportedException, whereas Scientific
        /// DataSet's NetCDF provider stores those too.
        /// </summary>
        private static readonly Dictionary<Type, int> NcTypes = new Dictionary<Type, int>
        {
            { typeof(sbyte), 1 }, { typeof(int), 4 }, { typeof(double), 6 }, { typeof(long), 10 }, { typeof(string), 12 }
        };

        /// <summary>Held around every call into libnetcdf (through the constructor, WriteChanges, Dispose).</summary>
        private static readonly object NativeLock = new object();

        private readonly Dictionary<string, int> _dimensions = new Dictionary<string, int>();
        private int _ncid = -1;
        private int[] _chunkSizes;

        internal NetCDFDataSet(NetCDFUri uri)
        {
            // ResourceOpenMode.Create: a new NetCDF-4 file, replacing any file of that name.
            lock (NativeLock)
                Check(Native.nc_create(uri.FileName, Native.NC_NETCDF4, out _ncid));
        }

        /// <summary>Chunk sizes for the variables defined from now on that have as many dimensions.</summary>
        public void SetChunkSizes(int[] chunkSizes)
        {
            _chunkSizes = chunkSizes;
        }

        protected override void WriteChanges()
        {
            lock (NativeLock)
            {
                WriteAttributes(Native.NC_GLOBAL, Metadata);
                foreach (var variable in Variables)
                {
                    if (!variable.IsDefined)
                        Define(variable);
                    WriteAttributes(variable.Id, variable.Metadata);
                }
                foreach (var variable in Variables.Where(v => v.PendingValues.Count > 0))
                    WriteValues(variable);
                Check(Native.nc_sync(_ncid));
            }
        }

        private void Define(Variable variable)
        {
            if (!NcTypes.TryGetValue(variable.TypeOfData, out var ncType))
                throw new NotSupportedException("No NetCDF type for " + variable.TypeOfData);
            var dimIds = variable.Dimensions.Select(DimensionId).ToArray();
            Check(Native.nc_def_var(_ncid, variable.Name, ncType, dimIds.Length, dimIds, out var varId));
            if (_chunkSizes != null && dimIds.Length > 0 && _chunkSizes.Length == dimIds.Length)
                Check(Native.nc_def_var_chunking(_ncid, varId, Native.NC_CHUNKED, _chunkSizes.Select(c => (IntPtr)c).ToArray()));
            variable.Id = varId;
        }

        private int DimensionId(string name)
        {
            if (!_dimensions.TryGetValue(name, out var dimId))
            {
                Check(Native.nc_def_dim(_ncid, name, IntPtr.Zero, out dimId));
                _dimensions[name] = dimId;
            }
            return dimId;
        }

        private void WriteAttributes(int varId, MetadataDictionary metadata)
        {
            foreach (var entry in metadata.Changes)
            {
                if (entry.Value is string text)
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    Check(Native.nc_put_att_text(_ncid, varId, entry.Key, (IntPtr)bytes.Length, bytes));
                }
                else if (entry.Value != null && NcTypes.TryGetValue(entry.Value.GetType(), out var ncType))
                {
                    var values = Array.CreateInstance(entry.Value.GetType(), 1);
                    values.SetValue(entry.Value, 0);
                    Pinned(values, p => Native.nc_put_att(_ncid, varId, entry.Key, ncType, (IntPtr)1, p));
                }
                else
                {
                    throw new NotSupportedException($"Metadata {entry.Key} of type {entry.Value?.GetType()} cannot be stored");
                }
            }
            metadata.Clear();
        }

        private void WriteValues(Variable variable)
        {
            var start = new[] { (IntPtr)variable.CommittedLength };
            var count = new[] { (IntPtr)variable.PendingValues.Count };
            if (variable.TypeOfData == typeof(string))
            {
                // NC_STRING data is an array of pointers to NUL-terminated UTF-8 strings.
                var pointers = variable.PendingValues.Select(v => ToUtf8(v as string ?? string.Empty)).ToArray();
                try
                {
                    Pinned(pointers, p => Native.nc_put_vara(_ncid, variable.Id, start, count, p));
                }
                finally
                {
                    Array.ForEach(pointers, Marshal.FreeHGlobal);
                }
            }
            else
            {
                var values = Array.CreateInstance(variable.TypeOfData, variable.PendingValues.Count);
                for (int i = 0; i < values.Length; i++)
                    values.SetValue(variable.PendingValues[i], i);
                Pinned(values, p => Native.nc_put_vara(_ncid, variable.Id, start, count, p));
            }
            variable.CommittedLength += variable.PendingValues.Count;
            variable.PendingValues.Clear();
        }

        private static IntPtr ToUtf8(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text + "\0");
            var pointer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            return pointer;
        }

        private static void Pinned(Array values, Func<IntPtr, int> call)
        {
            var handle = GCHandle.Alloc(values, GCHandleType.Pinned);
            try
            {
                Check(call(handle.AddrOfPinnedObject()));
            }
            finally
            {
                handle.Free();
            }
        }

        private static void Check(int status)
        {
            if (status != 0)
                throw new IOException("NetCDF error " + status + ": " + Marshal.PtrToStringAnsi(Native.nc_strerror(status)));
        }

        /// <summary>Closes the file; changes not committed are dropped.</summary>
        public override void Dispose()
        {
            if (_ncid < 0) return;
            lock (NativeLock)
            {
                var status = Native.nc_close(_ncid);
                _ncid = -1;
                Check(status);
            }
        }

        private static class Native
        {
            private const string Lib = "libnetcdf.so.19";
            public const int NC_NETCDF4 = 0x1000;
            public const int NC_GLOBAL = -1;
            public const int NC_CHUNKED = 0;

            [DllImport(Lib)] public static extern int nc_create(string path, int cmode, out int ncid);
            [DllImport(Lib)] public static extern int nc_def_dim(int ncid, string name, IntPtr len, out int dimId);
            [DllImport(Lib)] public static extern int nc_def_var(int ncid, string name, int xtype, int ndims, int[] dimIds, out int varId);
            [DllImport(Lib)] public static extern int nc_def_var_chunking(int ncid, int varId, int storage, IntPtr[] chunkSizes);
            [DllImport(Lib)] public static extern int nc_put_att_text(int ncid, int varId, string name, IntPtr len, byte[] text);
            [DllImport(Lib)] public static extern int nc_put_att(int ncid, int varId, string name, int xtype, IntPtr len, IntPtr values);
            [DllImport(Lib)] public static extern int nc_put_vara(int ncid, int varId, IntPtr[] start, IntPtr[] count, IntPtr values);
            [DllImport(Lib)] public static extern int nc_sync(int ncid);
            [DllImport(Lib)] public static extern int nc_close(int ncid);
            [DllImport(Lib)] public static extern IntPtr nc_strerror(int status);
        }
    }
}
