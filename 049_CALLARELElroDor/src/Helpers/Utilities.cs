/*
 * Renumbers display_order values in a device configuration XML document in place, so each sibling
 * group runs 1, 2, 3 with no gaps. SetDisplayOrders makes a fixed series of passes over sensor
 * interfaces, physical devices, message definitions, data fields and device images. Most passes
 * sort by the existing display_order, parsed as an integer, and then overwrite it. One counter,
 * currentDisplayOrder, is shared by every pass and reset at the start of each group. Where groups
 * overlap, a later pass overwrites the numbers an earlier one wrote.
 */
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Spatial;
using System.Linq;
using NLog;
using System.Xml.Linq;

namespace CALLAREL.ElroDor.Helpers
{
    public static class Utilities
    {
        /// <summary>
        /// Set display ordering attributes in the config xml.  Call this after receiving a config xml generated
        /// from the ACQ-server. It may need to run at other places, but at least call it after we get an FSDB
        /// or ACQ pull.
        /// </summary>
        /// <param name="deviceConfigXml">xml to change</param>
        public static void SetDisplayOrders(XDocument deviceConfigXml)
        {
            // sensor_interface
            var installedInterfaces = deviceConfigXml.Descendants("sensor_interface")
                .Where(s => s.Element("sensor_interface_type").Value != "Derived" && s.Elements("device_installation").All(e => e.Element("removal_date") != null))
                .OrderBy(e => int.Parse(e.Element("display_order").Value)).ToList();
            // This first pass covers non-Derived interfaces whose installations all have a
            // removal_date. That includes interfaces with no device_installation at all, and also
            // SAMOS Derived interfaces, whose numbers the SAMOS pass below overwrites. Example:
            // existing orders 4, 9, 7 become 1, 3, 2.
            int currentDisplayOrder = 0;
            foreach (var installedInterface in installedInterfaces)
            {
                currentDisplayOrder++;
                installedInterface.SetElementValue("display_order", currentDisplayOrder);
            }

            // sensor_interface - current installations - display_order is within each physical_device_type group
            var currentlyInstalledInterfaces = deviceConfigXml.Descendants("sensor_interface")
                .Where(s => s.Elements("device_installation").Any(e => e.Element("removal_date") == null)).ToList();
            // Interfaces that have a current installation (one without removal_date) are grouped
            // by the physical_device_type of the device that the first such installation points
            // to. A device with no physical_device_type element falls into the "" group.
            Dictionary<string, List<XElement>> physicalDeviceTypesDict = new Dictionary<string, List<XElement>>();
            foreach (var installedInterface in currentlyInstalledInterfaces)
            {
                // get the current install
                string installedID = installedInterface.Elements("device_installation").First(e => e.Element("removal_date") == null).Element("physical_device_id").Value;
                // get the physical device type
                var deviceType = deviceConfigXml.Descendants("physical_device").FirstOrDefault(e => e.Attribute("physical_device_id").Value == installedID).Element("physical_device_type");
                string physicalDeviceType = deviceType == null ? "" : deviceType.Value;
                if (physicalDeviceTypesDict.ContainsKey(physicalDeviceType))
                {
                    physicalDeviceTypesDict[physicalDeviceType].Add(installedInterface);
                }
                else
                {
                    physicalDeviceTypesDict.Add(physicalDeviceType, new List<XElement>() { installedInterface });
                }
            }
            foreach (var pdType in physicalDeviceTypesDict)
            {
                // Numbering restarts for each type, so two interfaces of one type with orders 5
                // and 2 become 2 and 1, while a lone interface of another type becomes 1; the
                // dictionary's iteration order does not change the result.
                currentDisplayOrder = 0;
                // OrderBy reads every key before yielding the first element, so overwriting
                // display_order inside the loop does not disturb the sort.
                foreach (var si in pdType.Value.OrderBy(e => int.Parse(e.Element("display_order").Value)))
                {
                    currentDisplayOrder++;
                    si.SetElementValue("display_order", currentDisplayOrder);
                }
            }

            // derived sensor_interface
            var derivedInterfaces = deviceConfigXml.Descendants("sensor_interface")
                .Where(s => s.Element("sensor_interface_type").Value == "Derived")
                .OrderBy(e => int.Parse(e.Element("display_order").Value)).ToList();
            currentDisplayOrder = 0;
            foreach (var derivedInterface in derivedInterfaces)
            {
                currentDisplayOrder++;
                derivedInterface.SetElementValue("display_order", currentDisplayOrder);
            }

            // SAMOS derived sensor_interface
            var true_derivedInterfaces = deviceConfigXml.Descendants("sensor_interface")
                .Where(s => s.Element("sensor_interface_type").Value == "SAMOS Derived")
                .OrderBy(e => int.Parse(e.Element("display_order").Value)).ToList();
            // Runs after the first pass, so SAMOS Derived interfaces keep the relative order that
            // pass gave them but are renumbered from 1 as their own group.
            currentDisplayOrder = 0;
            foreach (var derivedInterface in true_derivedInterfaces)
            {
                currentDisplayOrder++;
                derivedInterface.SetElementValue("display_order", currentDisplayOrder);
            }
            // physical_device within each physical_device_type group
            var physicalDevices = deviceConfigXml.Element("device_configuration").Elements("physical_device").ToList();
            // Only direct physical_device children of the device_configuration root are numbered
            // here, grouped by physical_device_type. This pass has no sort, so numbers follow
            // document order, and SetElementValue creates display_order where it is missing.
            HashSet<string> physicalDeviceTypes = new HashSet<string>();
            foreach (var physicalDevice in physicalDevices)
            {
                if (!physicalDeviceTypes.Contains(physicalDevice.Element("physical_device_type").Value))
                    physicalDeviceTypes.Add(physicalDevice.Element("physical_device_type").Value);
            }
            foreach (string pdType in physicalDeviceTypes)
            {
                currentDisplayOrder = 0;
                foreach (var pd in physicalDevices.Where(d => d.Element("physical_device_type").Value == pdType))
                {
                    currentDisplayOrder++;
                    pd.SetElementValue("display_order", currentDisplayOrder);
                }
            }

            // message_definition within sensor_interface group
            var messageDefinitions_SensorIntf = deviceConfigXml.Descendants("sensor_interface").ToList();
            foreach (var messageDef_SensorIntf in messageDefinitions_SensorIntf)
            {
                // Numbering restarts for each sensor_interface and covers only its direct
                // message_definition children.
                currentDisplayOrder = 0;
                foreach (var msDef in messageDef_SensorIntf.Elements("message_definition").ToList().OrderBy(e => int.Parse(e.Element("display_order").Value)))
                {
                    currentDisplayOrder++;
                    msDef.SetElementValue("display_order", currentDisplayOrder);
                }
            }

            // data_field_definition within message_definition group
            var messageDefinitions_MessageDef = deviceConfigXml.Descendants("message_definition").ToList();
            foreach (var messageDef_MessageDef in messageDefinitions_MessageDef)
            {
                currentDisplayOrder = 0;
                foreach (var dataFieldDef in messageDef_MessageDef.Elements("data_field_definition").ToList().OrderBy(e => int.Parse(e.Element("display_order").Value)))
                {
                    currentDisplayOrder++;
                    dataFieldDef.SetElementValue("display_order", currentDisplayOrder);
                }
                // Fields under calc_result_data_field_defs get a separate sequence, sorted by
                // data_field_position instead of display_order; positions 4, 7, 5 yield display
                // orders 1, 3, 2.
                currentDisplayOrder = 0;
                if (messageDef_MessageDef.Element("calc_result_data_field_defs") != null)
                {
                    foreach (var dataFieldDef in messageDef_MessageDef.Element("calc_result_data_field_defs")
                        .Elements("data_field_definition").ToList().OrderBy(e => int.Parse(e.Element("data_field_position").Value)))
                    {
                        currentDisplayOrder++;
                        dataFieldDef.SetElementValue("display_order", currentDisplayOrder);
                    }
                }
            }
            // device_image within physical_device group
            var physicalDevices_images = deviceConfigXml.Descendants("physical_device").ToList();
            foreach (var physDevice_images in physicalDevices_images)
            {
                // The counter is reset once per device and not between the two loops. A device
                // with two device_image children and three child physical_device elements numbers
                // the images 1, 2 and the children 3, 4, 5.
                currentDisplayOrder = 0;
                foreach (var devImage in physDevice_images.Elements("device_image").ToList().OrderBy(e => int.Parse(e.Element("display_order").Value)))
                {
                    currentDisplayOrder++;
                    devImage.SetElementValue("display_order", currentDisplayOrder);
                }
                // Nested devices are also reached through Descendants, so each one has its own
                // images and children numbered in its own iteration, while its own display_order
                // is set here by its parent.
                foreach (var pDevice in physDevice_images.Elements("physical_device").ToList().OrderBy(e => int.Parse(e.Element("display_order").Value)))
                {
                    currentDisplayOrder++;
                    pDevice.SetElementValue("display_order", currentDisplayOrder);
                }
            }
        }
    }
}
