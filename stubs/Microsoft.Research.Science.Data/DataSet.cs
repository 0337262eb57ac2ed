// Stand-in for Scientific DataSet (Microsoft.Research.Science.Data), which is not served here: only the
// members CALLAREL calls, written from its callers. Changes to metadata, variables and data stay pending
// until Commit (at once while IsAutocommitEnabled); Rollback drops what is still pending.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Research.Science.Data.NetCDF4;

namespace Microsoft.Research.Science.Data
{
    public enum ResourceOpenMode
    {
        /// <summary>Creates a new file, replacing one of the same name.</summary>
        Create
    }

    public abstract class DataSetUri
    {
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string GetParameterValue(string name) => _parameters.TryGetValue(name, out var value) ? value : null;

        protected void SetParameterValue(string name, string value) => _parameters[name] = value;
    }

    public abstract class DataSet : IDisposable
    {
        private readonly List<Variable> _variables = new List<Variable>();

        protected DataSet()
        {
            Metadata = new MetadataDictionary(this);
        }

        public static DataSet Open(DataSetUri uri)
        {
            // Any URI other than a NetCDFUri, or null, throws NotSupportedException here, whereas
            // Scientific DataSet also opens its other providers' kinds of URI.
            if (uri is NetCDFUri netCdfUri)
                return new NetCDFDataSet(netCdfUri);
            throw new NotSupportedException("No provider for " + uri?.GetType().Name);
        }

        public MetadataDictionary Metadata { get; }

        public bool IsAutocommitEnabled { get; set; } = true;

        public bool HasChanges => Metadata.HasChanges || _variables.Any(v => v.HasChanges);

        protected IEnumerable<Variable> Variables => _variables;

        public Variable<T> AddVariable<T>(string name, params string[] dims)
        {
            var variable = new Variable<T>(this, name, dims);
            Add(variable, null);
            return variable;
        }

        public Variable AddVariable(Type dataType, string name, Array data, params string[] dims)
        {
            var variable = new Variable(this, dataType, name, dims);
            Add(variable, data);
            return variable;
        }

        private void Add(Variable variable, Array data)
        {
            if (_variables.Any(v => v.Name == variable.Name))
                throw new ArgumentException("The data set already has a variable " + variable.Name);
            _variables.Add(variable);
            if (data != null)
                foreach (var value in data)
                    variable.AddValue(value);
            Changed();
        }

        internal void Append(string variableName, object value)
        {
            var variable = _variables.FirstOrDefault(v => v.Name == variableName)
                ?? throw new KeyNotFoundException("The data set has no variable " + variableName);
            variable.AddValue(value);
            Changed();
        }

        internal void Changed()
        {
            if (IsAutocommitEnabled)
                Commit();
        }

        public void Commit()
        {
            if (HasChanges)
                WriteChanges();
        }

        public void Rollback()
        {
            Metadata.Clear();
            _variables.RemoveAll(v => !v.IsDefined);
            foreach (var variable in _variables)
                variable.Reject();
        }

        /// <summary>Writes every pending change to storage, accepting each one as it is written.</summary>
        protected abstract void WriteChanges();

        public abstract void Dispose();
    }

    public class Variable : IDisposable
    {
        internal Variable(DataSet dataSet, Type dataType, string name, string[] dims)
        {
            TypeOfData = dataType;
            Name = name;
            Dimensions = dims ?? new string[0];
            Metadata = new MetadataDictionary(dataSet);
        }

        public string Name { get; }

        public Type TypeOfData { get; }

        public MetadataDictionary Metadata { get; }

        internal string[] Dimensions { get; }

        /// <summary>The storage's id of the variable, once it is defined there.</summary>
        internal int Id { get; set; } = -1;

        internal bool IsDefined => Id >= 0;

        /// <summary>Values written to storage so far along the first dimension.</summary>
        internal int CommittedLength { get; set; }

        internal List<object> PendingValues { get; } = new List<object>();

        internal bool HasChanges => !IsDefined || Metadata.HasChanges || PendingValues.Count > 0;

        internal void AddValue(object value)
        {
            // Values go in only for one-dimensional variables here, so data for a variable of any
            // other rank, including an array passed to AddVariable, throws NotSupportedException,
            // whereas Scientific DataSet stores and appends to multidimensional variables.
            if (Dimensions.Length != 1)
                throw new NotSupportedException("Values are appended to one-dimensional variables only: " + Name);
            PendingValues.Add(Convert.ChangeType(value, TypeOfData, System.Globalization.CultureInfo.InvariantCulture));
        }

        internal void Reject()
        {
            Metadata.Clear();
            PendingValues.Clear();
        }

        /// <summary>A variable holds nothing of its own to release: its data set owns the file.</summary>
        public void Dispose()
        {
        }
    }

    public class Variable<T> : Variable
    {
        internal Variable(DataSet dataSet, string name, string[] dims) : base(dataSet, typeof(T), name, dims)
        {
        }
    }

    public class MetadataDictionary
    {
        private readonly DataSet _dataSet;
        private readonly Dictionary<string, object> _pending = new Dictionary<string, object>();

        internal MetadataDictionary(DataSet dataSet)
        {
            _dataSet = dataSet;
        }

        public object this[string key]
        {
            set
            {
                _pending[key] = value;
                _dataSet.Changed();
            }
        }

        internal bool HasChanges => _pending.Count > 0;

        internal IEnumerable<KeyValuePair<string, object>> Changes => _pending;

        internal void Clear() => _pending.Clear();
    }
}
