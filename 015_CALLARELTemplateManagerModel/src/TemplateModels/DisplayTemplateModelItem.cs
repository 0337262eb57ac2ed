/*
 * Holds one entry of a real-time display template: the item's GUID, a type string, the name to
 * show, and an optional parent GUID that ties a data field to its message.
 */
using System;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class DisplayTemplateModelItem
    {
        private Guid _itemId;

        public Guid ItemId
        {
            get { return _itemId; }
            set { _itemId = value; }
        }

        private string _itemType;

        public string ItemType
        {
            get { return _itemType; }
            set { _itemType = value; }
        }

        private string _itemDisplayName;

        public string ItemDisplayName
        {
            get { return _itemDisplayName; }
            set { _itemDisplayName = value; }
        }

        private Guid? _parentId;

        public Guid? ParentId
        {
            get { return _parentId; }
            set { _parentId = value; }
        }

        /// <summary>
        /// Used by the object initializers in RealTimeDisplayTemplate. There LoadXml, GetAllMsgDefs
        /// and GetAllDataFields never set ParentId, so it stays null.
        /// </summary>
        public DisplayTemplateModelItem() { }

        /// <summary>
        /// GetAllMsgDefsAndDFs and UpdateFromViewModel call this overload. Passing null for
        /// parentId gives a top-level item.
        /// </summary>
        public DisplayTemplateModelItem(Guid itemId, string itemType, string itemDiaplayName, Guid? parentId)
        {
            _itemId = itemId;
            _itemType = itemType;
            _itemDisplayName = itemDiaplayName;
            if (parentId != null)
                _parentId = parentId;
        }
    }
}
