/*
 * Carries the state of a quality definitions page: Kendo sort and filter descriptors with their
 * string forms, separate page numbers and page sizes for custom and system definitions, and the
 * two definition lists.
 */
using Kendo.Mvc;
using CALLAREL.CFEModel;
using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Generic;

namespace CALLAREL.Web.Areas.QAQC.Models
{

    public class QaqcViewModel
    {

        #region Constructor

        /// <summary>
        /// Leaves every list property null.
        /// </summary>
        public QaqcViewModel() { }

        /// <summary>
        /// Starts both definition lists empty, while the sort and filter descriptor lists stay
        /// null.
        /// </summary>
        public QaqcViewModel(List<QualityDefinition> definitions)
        {
            QualityDefinitions = new List<QualityDefinition>();
            QualitySystemDefinitions = new List<QualityDefinition>();
        }

		#endregion


		#region Properties

		public List<SortDescriptor> SortDescriptors { get; set; }
		public List<IFilterDescriptor> FilterDescriptors { get; set; }
		public String Sort { get; set; }
		public String Filter { get; set; }

		public Int32 CustomPage { get; set; }
		public Int32 CustomPageSize { get; set; }
		public Int32 SystemPage { get; set; }
		public Int32 SystemPageSize { get; set; }

		public List<QualityDefinition> QualityDefinitions { get; set; }
		public List<QualityDefinition> QualitySystemDefinitions { get; set; }
		#endregion

	}
}
