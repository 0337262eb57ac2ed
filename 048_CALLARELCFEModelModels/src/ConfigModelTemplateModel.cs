/*
 * A reference entry for a template: its template type, the XML body, the concrete config model
 * type it targets, and a sentence label with its type. All five properties have private setters,
 * so Load, which first fills id, name and description through the base Load, is the only outside
 * way to set them.
 */
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
    public class ConfigModelTemplateModel : RefModel
    {
        #region Class Properties

        public RefModel ConfigModelTemplateType { get; private set; }

        public XElement TemplateXml { get; private set; }

        public ConcreteType TargetConfigModelType { get; private set; }

        public RefModel SentenceLabelType { get; private set; }

        public RefModel SentenceLabel { get; private set; }



        #endregion
        #region Class Methods

        public void Load(int id,
                         string name,
                         string description,
                         RefModel configModelTemplateType,
                         XElement templateXml,
                         ConcreteType targetType,
                         RefModel sentenceLabelType,
                         RefModel sentenceLabel)
        {
            this.Load(id, name, description);

            ConfigModelTemplateType = configModelTemplateType;
            TemplateXml = templateXml;
            TargetConfigModelType = targetType;
            SentenceLabelType = sentenceLabelType;
            SentenceLabel = sentenceLabel;
        }

        #endregion
    }
}
