/*
 * Fills a real-time display template with one item per data source, keeping the input order. Each
 * item gets the source's id and display name and is tagged as a message, a reference source or a
 * data field. Any failure is logged and returned as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.TemplateModels;
using NLog;


namespace CALLAREL.TemplateRespositories
{
	/// <summary>
	/// Takes a list of ConfigModels (Datafield, GIS msg. etc) and attempts to create an optimized
	/// template without interaction with the user (i.e. from the trigger wizard)
	/// </summary>
	internal class RealTimeDisplayTemplateOptimizer : DefaultTemplateModelOptimizer
	{
		#region Ctor

		public RealTimeDisplayTemplateOptimizer(IDeviceConfigurationRepository config, IReferenceRepository reference)
		: base(config, reference)
		{ }

		#endregion

		public bool Optimize(ref EditableTemplateModel templateModel, IList<ConfigModel> dataSources)
		{
			try
			{
				var rtModel = templateModel as RealTimeDisplayTemplate;

				// A null dataSources makes this throw, which ends in false; items are added to any
				// already in the collection, which is not cleared first.
				foreach (var cm in dataSources)
				{
					var newItem = new DisplayTemplateModelItem();
					if (cm is MessageDefinitionModel)
					{
						newItem.ItemId = cm.ID;
						newItem.ItemDisplayName = (cm as MessageDefinitionModel).DisplayName;
						newItem.ItemType = "Message";
					}
					else if (cm is ReferenceSourceDataField)
					{
						newItem.ItemId = cm.ID;
						newItem.ItemDisplayName = (cm as DataFieldDefinitionModel).DisplayName;
						newItem.ItemType = "Reference Source";
					}
					else
					{
						newItem.ItemId = cm.ID;
						// A source that is neither a message nor a data field makes this cast
						// null, so reading DisplayName throws and the result is false.
						newItem.ItemDisplayName = (cm as DataFieldDefinitionModel).DisplayName;
						newItem.ItemType = "DataField";
					}

					rtModel.displayItemCollection.Add(newItem);
				}
				// Unlike the gauge and chart optimizers, this one leaves the template's height and
				// width percentages as they were.
				return true;
			}
			catch (Exception e)
			{				
				LogManager.GetCurrentClassLogger().Error(e, "Error optimizing RTD template!");
				return false;
			}
		}
	}
}
