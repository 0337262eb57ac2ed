using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.CFEModel.Models;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    using System;
    using System.Collections.Generic;

    using System.Xml.Linq;

    using CALLAREL.TemplateManagerModel.ViewModels;

    /// <summary>
    /// Contract every widget template fulfils, covering layout, identity, XML round trip and
    /// view-model conversion.
    /// </summary>
    public interface IWidgetTemplate
    {
        string Title { get; set; }
        Guid WidgetId { get; set; }

        Guid TemplateId { get; set; }

        /// <summary>
        /// Height and Width are kept both as percentages and as strings, so both forms have to be
        /// updated together.
        /// </summary>
        int Order { get; set; }
        int HeightPercentage { get; set; }
        int WidthPercentage { get; set; }
        string Height { get; set; }
        string Width { get; set; }
        string Left { get; set; }

        string Top { get; set; }

        string Name { get; set; }



        string Description { get; set; }
        Guid Id { get; set; }


        string Keywords { get; set; }
        /// <summary>
        /// Converts the current template object to an XML element.
        /// </summary>
        /// <returns>An XML element representing the template object.</returns>
        XElement GetXml();

        /// <summary>
        /// Loads the XML data into the template object.
        /// </summary>
        /// <param name="xmlString">The XML data in string format.</param>
        void LoadXml(string xmlString);

        /// <summary>
        /// Converts the current template object to a view model.
        /// </summary>
        /// <param name="embedderId">Optional. The ID of an embedding template, if any.</param>
        /// <returns>An editable template view model representing the template object.</returns>
        EditableTemplateViewModel ToViewModel(Guid embedderId = default(Guid));
        /// <summary>
        /// Updates the template record from the current template object.
        /// </summary>
        /// <returns>The template record.</returns>
        CALLAREL.LORRAZO.DAL.template UpdateTemplate();

        /// <summary>
        /// Updates the template from the given view model.
        /// </summary>
        /// <param name="viewModelIn">The view model to update the template from.</param>
        /// <param name="files">The list of CALLAREL file models.</param>
        void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files);

        /// <summary>
        /// Validates the provided view model.
        /// </summary>
        /// <param name="viewModelIn">The view model to be validated.</param>
        /// <returns>An array of validation errors.</returns>
        string[] ValidateViewModel(EditableTemplateViewModel viewModelIn);
    }
}
