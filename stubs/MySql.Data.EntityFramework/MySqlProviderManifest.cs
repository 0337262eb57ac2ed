// Stand-in for MySql.Data.MySqlClient.MySqlProviderManifest of MySQL Connector/NET's EF6 provider
// (MySql.Data.EntityFramework), which no registry here serves: maps EDM types to the MySQL store types of
// ProviderManifest.xml and back.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Xml;

namespace MySql.Data.MySqlClient
{
    public class MySqlProviderManifest : DbXmlEnabledProviderManifest
    {
        private readonly Dictionary<string, PrimitiveType> storeTypes;

        /// <summary>
        /// The manifest token is not read in this stub, so every server version gets the same store
        /// types; Connector/NET's manifest keeps the token and lets the server version shape some
        /// of its mappings.
        /// </summary>
        public MySqlProviderManifest(string manifestToken)
            : base(Load())
        {
            storeTypes = GetStoreTypes().ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        }

        private static XmlReader Load() =>
            XmlReader.Create(typeof(MySqlProviderManifest).Assembly.GetManifestResourceStream("MySql.Data.EntityFramework.ProviderManifest.xml"));

        public override bool SupportsInExpression() => true;

        // EF then turns StartsWith/EndsWith/Contains on constants and parameters into LIKE with this escape
        // character, MySQL's own default one.
        public override bool SupportsEscapingLikeArgument(out char escapeCharacter)
        {
            escapeCharacter = '\\';
            return true;
        }

        public override string EscapeLikeArgument(string argument) =>
            argument.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

        /// <summary>
        /// Every information type throws in this stub, whereas Connector/NET's manifest returns its
        /// store schema definition and mapping for StoreSchemaDefinition and StoreSchemaMapping, so
        /// any EF reading of the store schema fails here.
        /// </summary>
        protected override XmlReader GetDbInformation(string informationType) =>
            throw new ProviderIncompatibleException("The MySQL provider holds no " + informationType + ".");

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var name = storeType.EdmType.Name.ToLowerInvariant();
            var edm = PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind);
            var max = Facet(storeType, "MaxLength");
            switch (edm.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String:
                    return max == null || max > 65535
                        ? TypeUsage.CreateStringTypeUsage(edm, true, name == "char")
                        : TypeUsage.CreateStringTypeUsage(edm, true, name == "char", max.Value);
                case PrimitiveTypeKind.Binary:
                    return max == null || max > 65535
                        ? TypeUsage.CreateBinaryTypeUsage(edm, name == "binary")
                        : TypeUsage.CreateBinaryTypeUsage(edm, name == "binary", max.Value);
                case PrimitiveTypeKind.Decimal:
                    var precision = Facet(storeType, "Precision");
                    return precision == null
                        ? TypeUsage.CreateDecimalTypeUsage(edm)
                        : TypeUsage.CreateDecimalTypeUsage(edm, (byte)precision, (byte)(Facet(storeType, "Scale") ?? 0));
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edm);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            var max = Facet(edmType, "MaxLength");
            var isFixed = edmType.Facets.TryGetValue("FixedLength", false, out var f) && f.Value is bool b && b;
            switch (kind)
            {
                case PrimitiveTypeKind.String:
                    if (isFixed && max <= 255) return TypeUsage.CreateStringTypeUsage(storeTypes["char"], true, true, max.Value);
                    if (max <= 16383) return TypeUsage.CreateStringTypeUsage(storeTypes["varchar"], true, false, max.Value);
                    return TypeUsage.CreateStringTypeUsage(storeTypes[max <= 65535 ? "text" : "longtext"], true, false);
                case PrimitiveTypeKind.Binary:
                    if (isFixed && max <= 255) return TypeUsage.CreateBinaryTypeUsage(storeTypes["binary"], true, max.Value);
                    if (max <= 65535) return TypeUsage.CreateBinaryTypeUsage(storeTypes["varbinary"], false, max.Value);
                    return TypeUsage.CreateBinaryTypeUsage(storeTypes["longblob"], false);
                case PrimitiveTypeKind.Decimal:
                    return TypeUsage.CreateDecimalTypeUsage(storeTypes["decimal"],
                        (byte)(Facet(edmType, "Precision") ?? 18), (byte)(Facet(edmType, "Scale") ?? 2));
                case PrimitiveTypeKind.Boolean: return Store("bool");
                case PrimitiveTypeKind.Byte: return Store("utinyint");
                case PrimitiveTypeKind.SByte: return Store("tinyint");
                case PrimitiveTypeKind.Int16: return Store("smallint");
                case PrimitiveTypeKind.Int32: return Store("int");
                case PrimitiveTypeKind.Int64: return Store("bigint");
                case PrimitiveTypeKind.Single: return Store("float");
                case PrimitiveTypeKind.Double: return Store("double");
                case PrimitiveTypeKind.Guid: return Store("guid");
                case PrimitiveTypeKind.DateTime: return Store("datetime");
                case PrimitiveTypeKind.Time: return Store("time");
                default: throw new NotSupportedException("The MySQL provider has no store type for " + kind + ".");
            }
        }

        private TypeUsage Store(string name) => TypeUsage.CreateDefaultTypeUsage(storeTypes[name]);

        private static int? Facet(TypeUsage type, string name) =>
            type.Facets.TryGetValue(name, false, out var f) && !f.IsUnbounded && f.Value != null ? Convert.ToInt32(f.Value) : (int?)null;
    }
}
