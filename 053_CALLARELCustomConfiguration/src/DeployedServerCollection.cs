/*
 * Holds a configuration collection of DeployedServerElement entries keyed by their Name and stored
 * as a basic map, so each entry appears as its own "deployedServer" tag. Index access and removal
 * go straight to the base storage. Lookup by name walks the entries with a case-insensitive
 * comparison and returns null when nothing matches. Adding goes through the overridden BaseAdd, so
 * duplicate keys are not asked to throw.
 */
using System;
using System.Configuration;

namespace CALLAREL.CustomConfiguration
{
    public class DeployedServerCollection : ConfigurationElementCollection
    {
        public DeployedServerCollection()
        {; }

        /// <summary>
        /// BasicMap means the XML uses plain element tags named by ElementName rather than add,
        /// remove and clear directives.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DeployedServerElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The Name is the map key, so both BaseRemove(name) and duplicate detection depend on
            // it.
            return ((DeployedServerElement)element).Name;
        }

        public DeployedServerElement this[int index]
        {
            get
            {
                return (DeployedServerElement)BaseGet(index);
            }
            set
            {
                // Removing the old entry first lets the new one take that slot instead of pushing
                // the old one down a position.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        public DeployedServerElement this[string Name]
        {
            get
            {
                // This is a linear scan that ignores case. For example, "SRV1" finds an entry
                // named "srv1", even though the base map's own key lookup may compare differently.
                foreach (DeployedServerElement item in this)
                {
                    if (item.Name.Equals(Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
                return null;
            }
        }

        public int IndexOf(DeployedServerElement syncSource)
        {
            return BaseIndexOf(syncSource); ;
        }

        public void Add(DeployedServerElement syncSource)
        {
            BaseAdd(syncSource);
        }

        protected override void BaseAdd(ConfigurationElement element)
        {
            // Passing false for throwIfExists means adding an element whose Name is already
            // present does not request an exception.
            BaseAdd(element, false);
        }

        public void Remove(DeployedServerElement deployedServer)
        {
            // The membership check makes removing an element that is not in the collection a
            // no-op, after which removal is by Name key.
            if (BaseIndexOf(deployedServer) >= 0)
                BaseRemove(deployedServer.Name);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Remove(string name)
        {
            BaseRemove(name);
        }

        public void Clear()
        {
            BaseClear();
        }

        protected override string ElementName { get { return "deployedServer"; } }
    }
}
