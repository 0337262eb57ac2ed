/*
 * Declares the repository contract for editable templates: finding them by id or type, creating
 * them (optionally pre-filled from data source ids), checking names, saving and deleting them,
 * handling their attached files, building view models and answering edit-rights questions. Callers
 * see only these signatures, so the storage and rules behind them live in the implementing class.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using CALLAREL.DataManagerModel;
using CALLAREL.FileRepository;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateRespositories;
using System;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using NLog;
using CALLAREL.Exceptions;

namespace CALLAREL.TemplateRepositories
{
	public interface IEditableTemplateRepository
	{
		/// <summary>
		/// The returned entity is expected to carry its template type along with it.
		/// </summary>
		template GetTemplateWithType(Guid id);

		IEnumerable<EditableTemplateModel> GetCurrentTemplatesOfType(template_type type);

		IEnumerable<DTObj<Guid>> GetTemplatesNeedingReview();

		IEnumerable<DTObj<Guid>> GetRecentWindowArrangements(Guid? userID, int numberToLimit = 10);

		IEnumerable<EditableTemplateViewModel> GetCurrentTemplateViewModelssOfTypeId(int typeId);

		IEnumerable<EditableTemplateModel> GetCurrentTemplatesOfTypeId(int typeId);

		IEnumerable<template_type> GetEditableTemplateTypes();

		/// <summary>
		/// refreshFromDB defaults to false, so a plain call may be served without a fresh database
		/// read.
		/// </summary>
		EditableTemplateModel GetTemplateModel(Guid id, bool refreshFromDB = false);

		EditableTemplateModel CreateTemplateOfType(int templateType);

		/// <summary>
		/// The ids name the data sources the new template should be filled from.
		/// </summary>
		EditableTemplateModel CreateTemplateOfType(int templateType, Guid[] dataSourceIDs);

		/// <summary>
		/// The bool gives the verdict and msg carries the text explaining it.
		/// </summary>
		bool IsValidTemplateName(string name, out string msg);

		bool IsValidTemplateNameAndType(string name, Guid templateId, out string message);

		EditableTemplateModel CreateTemplateFromViewModelTypeName(string typeName);

		void AddOrUpdate(EditableTemplateModel model);

		/// <summary>
		/// With no argument, names are built from the prefix "New Template-".
		/// </summary>
		string GetUniqueTemplateName(string start = "New Template-");

		string GetUniqueTemplateName(int templateTypeId);

		string DeleteById(Guid id, bool deleteGisTriggerActions = false);

		IEnumerable<CallarelFileModel> GetFilesForTemplate(Guid templateId, bool includeFileData = false, bool includeThumbnailData = false);

		CallarelFileModel GetFileForTemplate(Guid fileId, Guid templateId, bool includeFileData = false, bool includeThumbnailData = false);

		byte[] GetFileData(Guid fileId);

		/// <summary>
		/// embedderId defaults to Guid.Empty when no embedding template is given.
		/// </summary>
		EditableTemplateViewModel ToViewModel(EditableTemplateModel model, Guid embedderId = default);

		bool CanEditTemplate(EditableTemplateModel template);

		bool CanEditTemplate(Guid templateId);

		string GetPermissions(EditableTemplateModel template);

		TemplateRightsForUser GetTemplateRightsForUser(Guid templateID, string userName);

		IEnumerable<Guid> FindTemplatesReferencing(Guid changedTemplateId);

		IEnumerable<Guid> FindTemplatesReferencing(template changedTemplate);


		/// <summary>
		/// The query runs against the caller's context and is deferred, so it must be enumerated
		/// before that context is disposed.
		/// </summary>
		IQueryable<template> FindBy(Expression<Func<template, bool>> predicate, callarelEntities context);


		/// <summary>
		///		ID of the screen layout template type. 
		/// </summary>
		int ScreenLayoutTemplateTypeId { get; }
		/// <summary>
		/// Id of the widget group template type, the counterpart of ScreenLayoutTemplateTypeId.
		/// </summary>
		int WidgetGroupTemplateTypeId { get; }

		CallarelFileModel ToCallarelFileModel(CallarelFileViewModel vm, byte[] data);

		CallarelFileModel ToCallarelFileModel(HttpPostedFileBase fileData);

		CallarelFileModel ToCallarelFileModel(byte[] data, string fileName, string contentType);

		CallarelFileViewModel ToCallarelFileViewModel(CallarelFileModel file);
		IEnumerable<template_type> GetWidgetTemplateTypes();
		void UpdateLastRunTime(Guid id);
		/// <summary>
		/// The overload without a timestamp lets the implementation choose the time.
		/// </summary>
		void UpdateLastRunTime(Guid id, DateTime timestamp);
		/// <summary>
		/// Marks the template with the provided id as NeedsReview.
		/// </summary>
		void MarkAsNeedsReview(Guid templateId);
		void UpdateTemplatesOnPublish(ConfigurationDeltaModel delta);
		template SelectById(Guid id);

	}
}
