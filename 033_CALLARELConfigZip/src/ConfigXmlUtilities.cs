/*
 * Checks that a parsed XML document looks like a device configuration and reports whether it uses
 * the older DeviceConfiguration layout. IsValidConfigurationXml tests the document, its root, the
 * root name and the required date and ship attributes, in that order. CheckConfigXmlForConversion
 * runs that check first and then rejects old layouts whose SensorDevice IDs parse as integers. The
 * xmlIsInPublishedRelease flag turns the first three failures and the integer-ID failure into an
 * XmlException instead of a false return.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using NLog;

namespace CALLAREL.ConfigZip
{
    public static class ConfigXmlUtilities
    {
        public static bool IsValidConfigurationXml(XDocument configXml, bool xmlIsInPublishedRelease, Logger nLogLogger, out bool isPreVersion5)
        {
            isPreVersion5 = false;
            if (configXml == null)
            {
                nLogLogger.Info("XML is null and therefore is not a valid Device Configuration XML.");
                if (xmlIsInPublishedRelease)
                    throw new XmlException("XML is null and therefore is not a valid Device Configuration XML.");
                else
                    return false;
            }
            if (configXml.Root == null)
            {
                nLogLogger.Info("XML has no root element and therefore is not a valid Device Configuration XML.");
                if (xmlIsInPublishedRelease)
                    throw new XmlException("XML has no root element and therefore is not a valid Device Configuration XML.");
                else
                    return false;
            }
            string rootElementName = configXml.Root.Name.ToString();
            // Set before the name check, so callers get a value even when false is returned. For
            // an unrecognised root it stays false.
            isPreVersion5 = rootElementName == "DeviceConfiguration";
            // Two root names are accepted: device_configuration for the current layout and
            // DeviceConfiguration for the pre-version-5 layout.
            if (rootElementName != "device_configuration" && rootElementName != "DeviceConfiguration")
            {
                nLogLogger.Info("XML root element is not a valid Device Configuration XML root element.");
                if (xmlIsInPublishedRelease)
                    throw new XmlException("XML root element is not a valid Device Configuration XML root element.");
                else
                    return false;
            }
            // Unlike the checks above, a missing date or ship attribute returns false even for a
            // published release. Each check accepts either the current or the old attribute name.
            if ((configXml.Root.Attribute("creation_date") == null) && (configXml.Root.Attribute("Date") == null))
            {
                nLogLogger.Info("No date attribute found in XML root element.  Not a valid Device Configuration XML.");
                return false;
            }
            if ((configXml.Root.Attribute("ship_code") == null) && (configXml.Root.Attribute("ShipID") == null))
            {
                nLogLogger.Info("No ship attribute found in XML root element.  Not a valid Device Configuration XML.");
                return false;
            }
            return true;
        }

        public static bool CheckConfigXmlForConversion(XDocument configXml, bool xmlIsInPublishedRelease, Logger nLogLogger, out bool isPreVersion5)
        {
            // By the time this returns, isPreVersion5 is already set, and a published release may
            // already have thrown.
            if (!IsValidConfigurationXml(configXml, xmlIsInPublishedRelease, nLogLogger, out isPreVersion5))
            {
                return false;
            }
            string rootElementName = configXml.Root.Name.ToString();
            if (rootElementName == "DeviceConfiguration")
            {
                isPreVersion5 = true;
                int intId;
                // An old-layout file is convertible only when the first SensorDevice's
                // SensorDeviceID is not an integer. For example, "42" parses and is rejected,
                // while a non-numeric ID fails TryParse and passes.
                string sensorDeviceID = configXml.Root.Element("SensorDevice").Attribute("SensorDeviceID").Value;
                if (int.TryParse(sensorDeviceID, out intId))
                {
                    nLogLogger.Info("Device Configuration XML has integer IDs and is too old to to be converted.");
                    if (xmlIsInPublishedRelease)
                        throw new XmlException("Device Configuration XML has integer IDs and is too old to to be converted.");
                    else
                        return false;
                }
            }
            return true;
        }
    }
}
