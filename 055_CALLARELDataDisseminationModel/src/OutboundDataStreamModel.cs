/*
 * Holds a Guid-keyed record with XML template text, an output mode string and a boolean flag, on
 * top of the members inherited from SendDataBaseModel.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.DataDisseminationModel
{
    public class OutboundDataStreamModel : SendDataBaseModel
    {

        /// <summary>
        /// The Key attribute marks TemplateID as the record's identifying key for frameworks that
        /// read data annotations.
        /// </summary>
        [Key]
        public Guid TemplateID
        {
            get;
            set;
        }

        public String XmlTemplate
        {
            get;
            set;
        }

        public String OutputMode
        {
            get;
            set;
        }

        public Boolean IsTemplateDirty
        {
            get;
            set;
        }
    }
}
