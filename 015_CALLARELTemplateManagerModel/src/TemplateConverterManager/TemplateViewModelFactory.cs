using System.Xml.Linq;
using CALLAREL.TemplateConverterManager.ViewModels.Templates;

namespace CALLAREL.TemplateConverterManager.ViewModels.Templates
{
    /// <summary>
    /// A template as the display helpers of the web app render it.
    /// </summary>
    public interface IDisplayTemplate
    {
    }

    /// <summary>
    /// One element of a display template.
    /// </summary>
    public interface IDisplayTemplateElement
    {
    }
}

namespace CALLAREL.TemplateConverterManager.Business
{
    /// <summary>
    /// Builds the display form of a template from its XML.
    /// </summary>
    public class TemplateViewModelFactory
    {
        public IDisplayTemplate GetDisplayTemplate(XDocument templateXml)
        {
            return new DisplayTemplate(templateXml.Root);
        }

        private class DisplayTemplate : IDisplayTemplate
        {
            public XElement Definition { get; }

            public DisplayTemplate(XElement definition)
            {
                Definition = definition;
            }
        }
    }
}
