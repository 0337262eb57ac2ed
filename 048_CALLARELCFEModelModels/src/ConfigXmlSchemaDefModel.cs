/*
 * Reference entry for a stored XML schema, carrying its version string, the schema document and a
 * current-version flag.
 */
using System;
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
	public class ConfigXmlSchemaDefModel : RefModel
	{
        public String Version { get; private set; }

		public XDocument XmlSchemaDefinition { get; private set; }

		public Boolean IsCurrentSchemaVersion { get; private set; }

		public void Load(Int32 id, String name, String description, String version, XDocument xmlSchemaDefinition, Boolean isCurrentSchemaVersion)
		{
			// The base three-argument Load sets the common id, name and description before the
			// schema-specific values.
			Load(id, name, description);

			Version = version;
			XmlSchemaDefinition = xmlSchemaDefinition;
			IsCurrentSchemaVersion = isCurrentSchemaVersion;
		}
	}
}
