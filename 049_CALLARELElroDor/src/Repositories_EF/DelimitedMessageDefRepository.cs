/*
 * Maps message definitions whose message type is named "Delimited" to DelimitedMessageDefModel for
 * the current ship. Reads open their own context. Add, Edit and Delete only change entity states
 * on the context the caller passes in and leave saving to the caller. Deleting removes only the
 * message definition row and leaves its data field definitions in place.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
	internal sealed class DelimitedMessageDefRepository : ConfigModelRepository<DelimitedMessageDefModel, callarelEntities>
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public DelimitedMessageDefRepository(IAppSettingsRepository appSettingsRepository)
			: base(appSettingsRepository) { }

		#region Get Methods

		protected override List<DelimitedMessageDefModel> GetAggregateCollection()
		{
			using (callarelEntities context = new callarelEntities())
			{
				int shipID = _appSettings.GetCurrentShipID();

				// The type-name filter applies only to this collection. The single-id lookup below
				// uses Find and does not check the message type.
				List<message_definition> msgDefEntities = context.message_definition
					.Where(e => (e.ship_id == shipID) && (e.message_type.message_type_name == "Delimited"))
					.ToList();

				List<DelimitedMessageDefModel> msgDefs = new List<DelimitedMessageDefModel>();
				foreach (message_definition msgDefEntity in msgDefEntities)
					msgDefs.Add(GetModelFromEntities(msgDefEntity));

				return msgDefs;
			}
		}

		/// <summary>
		/// Returns null when no message definition has this id.
		/// </summary>
		protected override DelimitedMessageDefModel GetModelFromEntities(Guid id)
		{
			using (callarelEntities context = new callarelEntities())
			{
				message_definition messageDefinitionEntity = context.message_definition.Find(id);
				return messageDefinitionEntity == null ? null : GetModelFromEntities(messageDefinitionEntity);
			}
		}

		/// <summary>
		/// Both population steps are inherited helpers that read the same message_definition
		/// entity.
		/// </summary>
		private DelimitedMessageDefModel GetModelFromEntities(message_definition messageDefinitionEntity)
		{
			DelimitedMessageDefModel model = new DelimitedMessageDefModel();
			populateConfigModelProperties(model, messageDefinitionEntity);
			populateMessageDefinitionModelProperties(model, messageDefinitionEntity);
			return model;
		}

		#endregion Get Methods

		#region Add/Edit/Delete Methods

		public override void Add(DelimitedMessageDefModel item, callarelEntities context)
		{
			_logger.Trace("Adding DelimitedMessageDefModel with ID {0}.", item.ID);
			message_definition messageDefinitionEntity = new message_definition();
			// Fields are written before the entity joins the set, so it is queued for insert
			// already filled.
			transferDataToEntities(item, messageDefinitionEntity, context);
			context.Set<message_definition>().Add(messageDefinitionEntity);
		}

		public override void Edit(DelimitedMessageDefModel item, callarelEntities context)
		{
			_logger.Trace("Editing DelimitedMessageDefModel with ID {0}.", item.ID);
			// Find checks this context's tracked entities before it queries the database.
			message_definition messageDefinitionEntity = context.message_definition.Find(item.ID);
			if (messageDefinitionEntity == null)
			{
				_logger.Trace("DelimitedMessageDefModel with ID {0} is not in the database.  Adding instead.", item.ID);
				Add(item, context);
				return;
			}
			transferDataToEntities(item, messageDefinitionEntity, context);

			// Marking the entity Modified writes every column on save, not only the ones that
			// changed.
			context.Entry(messageDefinitionEntity).State = EntityState.Modified;
		}

		public override void Delete(DelimitedMessageDefModel item, callarelEntities context)
		{
			_logger.Trace("Deleting DelimitedMessageDefModel with ID {0}.", item.ID);
			message_definition messageDefinitionEntity = context.message_definition.Find(item.ID);
			if (messageDefinitionEntity == null)
				return;

			// Only delete the message definition itself - Keep the data for the Data Field Definitions
			messageDefinitionEntity.ascii_character1.Clear();
			context.Entry(messageDefinitionEntity).State = EntityState.Deleted;
		}

		#endregion Add/Edit/Delete Methods

		#region Transfer Data Methods

		/// <summary>
		/// Transfer the data from the configuration model to the database entity object.
		/// </summary>
		/// <param name="item">The configuration model object with data to transfer to the database entity object.</param>
		/// <param name="messageDefinitionEntity">The database entity object to set the values of.</param>
		/// <param name="context">The database context for the database entity object.</param>
		private void transferDataToEntities(DelimitedMessageDefModel item, message_definition messageDefinitionEntity, callarelEntities context)
		{
			// Only the shared message-definition helper runs here, and nothing specific to
			// delimited messages is written.
			transferMessageDefModelToMessageDefEntity(item, messageDefinitionEntity, context);
		}

		#endregion Transfer Data Methods
	}
}
