/*
 * Describes one selectable item in a message display list, with its own id, an optional parent
 * message and a message type number. The one-argument and parameterless constructors leave most
 * fields at their defaults. The seven-argument constructor reuses the item id as the unique id and
 * passes everything on to the eight-argument constructor, which sets the fields from its
 * arguments.
 */
using System;
using System.ComponentModel;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEViewModels;

namespace CALLAREL.TemplateManagerModel.ViewModels
{
    public class MessageDisplayViewModel
    {
        public Guid ItemId { get; set; }
        public string ItemType { get; set; }
        public bool Selected { get; set; }
        public string ItemDisplayName { get; set; }

        public Guid? ParentId { get; set; }

        public Guid UniqueId { get; set; }

        public int MessageTypeId { get; set; }

        [DisplayName("Message Name")]
        public string ParentDisplayName { get; set; }
        public string ItemValue { get; set; }
        public bool Selectable { get; set; }

        /// <summary>
        /// Returns only the item id, so two entries that share an item id but have different unique
        /// ids print the same.
        /// </summary>
        public override string ToString()
        {
            return ItemId.ToString();
        }

        public MessageDisplayViewModel()
        {
            ItemDisplayName = string.Empty;
        }

        public MessageDisplayViewModel(Guid itemId)
        {
            ItemId = itemId;
        }
        
        public MessageDisplayViewModel(Guid itemId, string itemType, bool selectable, string itemDiaplayName, Guid? parentId, string parentDisplayName, int messageTypeId)
        : this(itemId, itemId, itemType, selectable, itemDiaplayName, parentId, parentDisplayName, messageTypeId)
        {
             
        }
        public MessageDisplayViewModel(Guid uniqueId, Guid itemId, string itemType, bool selectable, string itemDiaplayName, Guid? parentId, string parentDisplayName, int messageTypeId)
        {
            UniqueId = uniqueId;
            ItemId = itemId;
            ItemType = itemType;
            ItemDisplayName = itemDiaplayName;
            ItemValue = string.Empty;
            Selectable = selectable;
            MessageTypeId = messageTypeId;
            // A null Guid? gives an empty string from ToString, so a null parent leaves ParentId
            // and ParentDisplayName unset and the parent display name argument is ignored.
            if (!string.IsNullOrEmpty(parentId.ToString()))
            {
                ParentId = parentId;
                ParentDisplayName = parentDisplayName;
            }
        }

    }
}
