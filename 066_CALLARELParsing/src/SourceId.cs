using Newtonsoft.Json;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing.Json;
using CALLAREL.Parsing.Models;
using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq.Expressions;

namespace CALLAREL.Parsing
{
    /// <summary>
    /// This is essentially a struct (class) that represents a consistent ID that refers to a source
    /// of data.  The typical source of data is a data field definition, which typically tells you how
    /// to decipher a sequence of bytes.
    /// </summary>
    [JsonConverter(typeof(SourceIdConverter))]
    public abstract class SourceId
    {
        /// <summary>
        /// Used when no display-name factory is given, so DisplayName is never null.
        /// </summary>
        private static readonly Func<string> _defaultDisplayNameFactory = () => { return String.Empty; };
        /// <summary>
        /// Lazy so a costly display-name lookup runs at most once and only when the name is read.
        /// </summary>
        private readonly Lazy<string> _displayName;

        public abstract SourceId Clone();

        public SourceId(SourceType sourceType, Guid id, Func<string> displayNameFactory)
        {
            SourceType = sourceType;
            Id = id;
            _displayName = new Lazy<string>(displayNameFactory ?? _defaultDisplayNameFactory);
        }

        /// <summary>
        /// The name is captured in a closure, so both constructors share the lazy path.
        /// </summary>
        public SourceId(SourceType sourceType, Guid id, string displayName = "")
            : this(sourceType, id, () => displayName)
        { }

        public SourceType SourceType { get; }
        /// <summary>
        /// The Id of the <see cref="SourceType"/>
        /// </summary>
        public Guid Id { get; }
        public string DisplayName { get { return _displayName.Value; } }

        public override string ToString()
        {
            return $"{SourceType}-{Id}";
        }

        /// <summary>
        /// Identity is SourceType plus Id only; display names are ignored, so two ids with
        /// different names are equal.
        /// </summary>
        public override bool Equals(object obj)
            => (obj is SourceId sid
            && SourceType == sid.SourceType
            && Id == sid.Id);

        public override int GetHashCode()
        {
            // Mixes the same two members used by Equals, keeping equal ids in the same hash
            // bucket.
            return (37 * 379 + Id.GetHashCode()) * 379 + SourceType.GetHashCode();
        }
    }

    public class MessageSourceId : SourceId
    {
        internal MessageSourceId(Guid id, Func<string> displayNameFactory)
            : base(SourceType.Message, id, displayNameFactory)
        { }

        [JsonConstructor]
        internal MessageSourceId(Guid id, string displayName = "")
            : base(SourceType.Message, id, displayName)
        { }

        internal MessageSourceId(MessageDefinitionModel model)
            : this(model.ID, model.DisplayName)
        { }

        /// <summary>
        /// The copy holds the resolved display name as a fixed string, which forces the lazy
        /// factory to run.
        /// </summary>
        public override SourceId Clone()
        {
            return new MessageSourceId(Id, DisplayName);
        }
    }

    public class DataFieldSourceId : SourceId
    {
        internal DataFieldSourceId(Guid id, Func<string> displayNameFactory)
            : base(SourceType.DataField, id, displayNameFactory)
        { }

        [JsonConstructor]
        internal DataFieldSourceId(Guid id, string displayName = "")
            : base(SourceType.DataField, id, displayName)
        { }

        internal DataFieldSourceId(DataFieldDefinitionModel model)
            : this(model.ID, model.DisplayName)
        { }

        /// <summary>
        /// The id of the data field category.  THis method looks on the model to see what the corresponding
        /// data field category is.  If it isn't found, it returns -1.
        /// </summary>
        public int DataFieldCategoryId { get { return SourceIdExtensions.DataFieldCategoryId(this); } }

        /// <summary>
        /// The id of the units for the data field.  THis method looks on the model to see what the corresponding
        /// units are.  If it isn't found, it returns -1.
        /// </summary>
        public int UnitsId { get { return SourceIdExtensions.UnitsId(this); } }

        public override SourceId Clone()
        {
            return new DataFieldSourceId(Id, DisplayName);
        }
    }

    public class DataFieldCategorySourceId : SourceId
    {
        internal DataFieldCategorySourceId(Guid id, Func<string> displayNameFactory)
            : base(SourceType.DataFieldCategory, id, displayNameFactory)
        { }

        [JsonConstructor]
        internal DataFieldCategorySourceId(Guid id, string displayName = "")
            : base(SourceType.DataFieldCategory, id, displayName)
        { }

        /// <summary>
        /// Uses the category's DataHubSourceID as the Guid; a category without one throws
        /// InvalidOperationException from Value.
        /// </summary>
        internal DataFieldCategorySourceId(DataFieldCatModel model)
            : this(model.DataHubSourceID.Value, model.Name)
        { }

        public int DataFieldCategoryId { get { return SourceIdExtensions.DataFieldCategoryId(this); } }

        public override SourceId Clone()
        {
            return new DataFieldCategorySourceId(Id, DisplayName);
        }
    }

    public class QualityMessageSourceId : SourceId
    {
        internal QualityMessageSourceId(Guid id, Func<string> displayNameFactory)
            : base(SourceType.QualityMessage, id, displayNameFactory)
        { }

        [JsonConstructor]
        internal QualityMessageSourceId(Guid id, string displayName = "")
            : base(SourceType.QualityMessage, id, displayName)
        { }

        internal QualityMessageSourceId(QualityDefinition model)
            : this(model.ID, model.DisplayName)
        { }

        public override SourceId Clone()
        {
            return new QualityMessageSourceId(Id, DisplayName);
        }
    }

    public class QualityDataFieldSourceId : SourceId
    {
        internal QualityDataFieldSourceId(Guid id, Func<string> displayNameFactory)
            : base(SourceType.QualityDataField, id, displayNameFactory)
        { }

        [JsonConstructor]
        internal QualityDataFieldSourceId(Guid id, string displayName = "")
            : base(SourceType.QualityDataField, id, displayName)
        { }

        public override SourceId Clone()
        {
            return new QualityDataFieldSourceId(Id, DisplayName);
        }
    }

    public class UnknownSourceId : SourceId
    {
        internal UnknownSourceId(Guid id, Func<string> displayNameFactory)
            : base(SourceType.Unknown, id, displayNameFactory)
        { }

        [JsonConstructor]
        internal UnknownSourceId(Guid id, string displayName = "")
            : base(SourceType.Unknown, id, displayName)
        { }

        /// <summary>
        /// Each call makes a new random Guid, so two such ids are never equal even with the same
        /// name.
        /// </summary>
        internal UnknownSourceId(string displayName = "")
            : this(Guid.NewGuid(), displayName)
        { }

        public override SourceId Clone()
        {
            return new UnknownSourceId(Id, DisplayName);
        }
    }

    public static class SourceIdFactory
    {
        /// <summary>
        /// Types not listed fall back to an UnknownSourceId with the given id.
        /// </summary>
        public static SourceId Create(SourceType type, Guid id, string displayName = "")
        {
            switch (type)
            {
                case SourceType.Message:
                    return Message(id, displayName);
                case SourceType.DataField:
                    return DataField(id, displayName);
                case SourceType.DataFieldCategory:
                    return Category(id, displayName);
                case SourceType.QualityMessage:
                    return QualityMessage(id, displayName);
                case SourceType.QualityDataField:
                    return QualityDataField(id, displayName);
                case SourceType.Unknown:
                default:
                    return Unknown(id, displayName);
            }
        }

        public static MessageSourceId Message(Guid id, string displayName = "")
        {
            return new MessageSourceId(id, displayName);
        }

        public static MessageSourceId Message(MessageDefinitionModel model)
        {
            return new MessageSourceId(model);
        }

        public static DataFieldSourceId DataField(Guid id, string displayName = "")
        {
            return new DataFieldSourceId(id, displayName);
        }

        public static DataFieldSourceId DataField(DataFieldDefinitionModel model)
        {
            return new DataFieldSourceId(model);
        }

        public static DataFieldCategorySourceId Category(Guid id, string displayName = "")
        {
            return new DataFieldCategorySourceId(id, displayName);
        }

        public static DataFieldCategorySourceId Category(DataFieldCatModel model)
        {
            return new DataFieldCategorySourceId(model);
        }

        public static QualityMessageSourceId QualityMessage(Guid id, string displayName = "")
        {
            return new QualityMessageSourceId(id, displayName);
        }

        public static QualityMessageSourceId QualityMessage(QualityDefinition model)
        {
            return new QualityMessageSourceId(model);
        }

        public static QualityDataFieldSourceId QualityDataField(Guid id, string displayName = "")
        {
            return new QualityDataFieldSourceId(id, displayName);
        }

        public static SourceId Unknown(Guid id, string displayName = "")
        {
            return new UnknownSourceId(id, displayName);
        }
        public static SourceId Unknown(string displayName = "")
        {
            return new UnknownSourceId(displayName);
        }
    }

    /// <summary>
    /// Provides some static utilities for interacting with the CFE configuration from the source ID.
    /// In previous versions, the configuration was accessible from constructors on source IDs; this should
    /// no longer be the case.  Instead, SourceIdExtensions should be initialized with a configuration factory method
    /// and callers will work with extension methods.
    /// </summary>
    public static class SourceIdExtensions
    {
        /// <summary>
        /// Must be set through Init before any lookup; otherwise the first lookup miss throws
        /// NullReferenceException.
        /// </summary>
        private static Func<CALLAREL.ElroDor.Interfaces.IDeviceConfigurationRepository> _configurationFactory;
        private static Func<DeviceConfigurationModel> _deviceConfigFactory;

        public static void Init(Func<CALLAREL.ElroDor.Interfaces.IDeviceConfigurationRepository> configurationFactory)
        {
            _configurationFactory = configurationFactory;
            // Reads the current configuration on every call, so lookups after a publish see the
            // new models once the caches are cleared.
            _deviceConfigFactory = () =>
            {
                return _configurationFactory().CurrentDeviceConfiguration;
            };
        }

        /// <summary>
        /// For the given data field source, returns its Data Field Category ID, or -1 if not found
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static int DataFieldCategoryId(this DataFieldSourceId source)
        {
            DataFieldSourceIdData lookupObj;
            // Cached answer if present; a miss reads the configuration and caches only when the
            // field is found, so unknown ids are looked up again each time and return -1.
            if (!_dataFieldSourceIdLookup.TryGetValue(source.Id, out lookupObj))
            {
                int id = -1;
                var sourceIdData = new DataFieldSourceIdData();
                if (sourceIdData.SetValues(source))
                {
                    id = sourceIdData.DataFieldCatID;
                }
                return id;
            }
            else
            {
                return lookupObj.DataFieldCatID;
            }
        }

        /// <summary>
        /// For the given data field category source, returns its Data Field Category ID, or -1 if not found
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static int DataFieldCategoryId(this DataFieldCategorySourceId source)
        {
            int result;
            // Only found categories are cached; unknown ones are retried on every call.
            if (!_dataFieldCategorySourceIdLookup.TryGetValue(source.Id, out result))
            {
                result = -1;
                DataFieldCatModel cat;
                if (ReferenceModel.Instance.DataHubCategorySources.TryGetValue(source.Id, out cat))
                {
                    result = cat.ID;
                    _dataFieldCategorySourceIdLookup.TryAdd(source.Id, result);
                }
            }

            return result;
        }

        /// <summary>
        /// For the given data field source, returns its Units ID, or -1 if not found
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static int UnitsId(this DataFieldSourceId source)
        {
            DataFieldSourceIdData lookupObj;
            if (!_dataFieldSourceIdLookup.TryGetValue(source.Id, out lookupObj))
            {
                int id = -1;
                var sourceIdData = new DataFieldSourceIdData();
                if (sourceIdData.SetValues(source))
                {
                    id = sourceIdData.UnitsID;
                }
                return id;
            }
            else
            {
                return lookupObj.UnitsID;
            }
        }

        /// <summary>
        /// For the given data field source.  Whether or not to include it as a ref data field for cat measurements
        /// should only be taken into account for datafields with a datafieldcat ref Air Temperarture (T Fast),
        /// Air Temperarture (T Slow), Barometric Pressure (opt), Relative Humidity (RH Fast), Relative Humidity (RH Slow)
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool IncludeAsRefDataSourceForCat(this DataFieldSourceId source)
        {
            DataFieldSourceIdData lookupObj;
            if (!_dataFieldSourceIdLookup.TryGetValue(source.Id, out lookupObj))
            {
                bool isRef = false;
                var sourceIdData = new DataFieldSourceIdData();
                if (sourceIdData.SetValues(source))
                {
                    isRef = sourceIdData.IsIncludedAsRefDataSourceForCat;
                }
                return isRef;
            }
            else
            {
                return lookupObj.IsIncludedAsRefDataSourceForCat;
            }
        }


        /// <summary>
        /// Keyed by Guid alone; cleared by ConfigurationChanged so values follow the current
        /// configuration.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, DataFieldSourceIdData> _dataFieldSourceIdLookup
            = new ConcurrentDictionary<Guid, DataFieldSourceIdData>();

        private static readonly ConcurrentDictionary<Guid, int> _dataFieldCategorySourceIdLookup
            = new ConcurrentDictionary<Guid, int>();

        /// <summary>
        /// To be used when alerting the parser that the current configuration has changed.
        /// </summary>
        internal static void ConfigurationChanged()
        {
            _dataFieldSourceIdLookup.Clear();
            _dataFieldCategorySourceIdLookup.Clear();
        }

        /// <summary>
        /// Just a shell class to use in the initial check.  It holds
        /// the values for the Data Field Category and the Units ID.
        /// </summary>
        private class DataFieldSourceIdData
        {
            //The two properties that we care about for a datafield category.
            public int DataFieldCatID { get; private set; }
            public int UnitsID { get; private set; }

            public bool IsIncludedAsRefDataSourceForCat { get; private set; }

            /// <summary>
            /// Method to set the values
            /// </summary>
            public bool SetValues(DataFieldSourceId dataFieldSource)
            {
                ConfigModel configModel;
                if (_deviceConfigFactory().ConfigModels.TryGetValue(dataFieldSource.Id, out configModel))
                {
                    DataFieldDefinitionModel dfdModel = configModel as DataFieldDefinitionModel;
                    if (dfdModel != null)
                    {
                        // A missing category or units gives -1, matching the not-found value of
                        // the lookups.
                        DataFieldCatID = dfdModel.Category?.SelectedRefModel?.ID ?? -1;
                        UnitsID = dfdModel.Units?.SelectedRefModel?.ID ?? -1;
                        IsIncludedAsRefDataSourceForCat = dfdModel.IsIncludedAsRefDataSourceForCat;

                        // TryAdd keeps the first entry if another thread cached the same field
                        // first.
                        _dataFieldSourceIdLookup.TryAdd(dataFieldSource.Id, this);

                        return true;
                    }
                }

                return false;
            }
        }

    }
}
