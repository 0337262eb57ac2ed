/*
 * Holds a linear-gauge widget template. LoadXml extracts one value: the data field id that the
 * gauge's pointer reads from. ToViewModel passes that id, together with the template's name, id,
 * description and keywords, to a LinearGaugeWidget view model. Layout properties such as Order,
 * Height and Left are plain settable values.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateConverterManager.Business;
using CALLAREL.TemplateManagerModel.ViewModels;
using System;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public class LinearGaugeWidgetTemplate : EditableTemplateModel
    {
        #region fields
        /// <summary>
        /// Set only by LoadXml; it stays at its default until a ValueSource attribute is found.
        /// </summary>
        private Guid _fieldId;
        #endregion

        public string Title { get; set; }
        public Guid WidgetId { get; set; }
        public Guid TemplateId { get; set; }
        public int Order { get; set; }
        public int HeightPercentage { get; set; }
        public int WidthPercentage { get; set; }
        public string Height { get; set; }
        public string Width { get; set; }
        public string Left { get; set; }
        public string Top { get; set; }

        public LinearGaugeWidgetTemplate(template configModel, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file)
            : base(configModel, reference, configuration, file)
        {

        }

        /// <summary>
        /// Parse errors from XDocument.Parse or Guid.Parse are not caught here and reach the
        /// caller.
        /// </summary>
        public override void LoadXml(string xmlString)
        {
            XDocument document = XDocument.Parse(xmlString);

            var viewModelFactory = new TemplateViewModelFactory();
            var displayTemplate = viewModelFactory.GetDisplayTemplate(document);

            // The path is LinearGaugeWidgetTemplate, then LinearGauge, then Pointers, then
            // LinearPointer. Only the first LinearPointer is read, and a missing level leaves
            // _fieldId unchanged.
            var element = document.Element("LinearGaugeWidgetTemplate");
            if (element != null)
            {
                var gaugeElement = element.Element("LinearGauge");
                if (gaugeElement != null)
                {
                    var pointersElement = gaugeElement.Element("Pointers");

                    if (pointersElement != null)
                    {
                        var pointerElement = pointersElement.Element("LinearPointer");

                        if (pointerElement != null)
                        {
                            if (pointerElement.Attribute("ValueSource") != null)
                            {
                                _fieldId = Guid.Parse(pointerElement.Attribute("ValueSource").Value);
                            }
                        }
                    }
                }
            }
        }

        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = default(Guid))
        {
            // Spaces in the name become underscores, so "Fuel Level" turns into "Fuel_Level"; the
            // embedder id passed in is carried through.
            return new LinearGaugeWidget
            {
                TemplateDescription = Description,
                EmbedderId = embedderId,
                TemplateKeywords = Keywords,
                TemplateName = Name.Replace(' ', '_'),
                TemplateId = Id,
                FieldId = _fieldId
            };
        }
    }
}
