/*
 * Stores, loads, permission-checks and deletes the ship's editable templates, and converts them
 * into typed template models, view models and file models. Each public method opens its own
 * short-lived callarelEntities context, except FindBy and the private helpers, which run inside a
 * context the caller passes in. A template entity turns into its concrete model class through
 * reflection, using the type and assembly names stored on its template_type row, and then loads
 * its XML. Access comes from permission names such as "Read", "ReadWrite" and "None".
 * getPermissionsForCurrentUser resolves them against the owner and the current principal's roles,
 * then canView and canEdit test them as substrings. Publishing a configuration flags every
 * template whose XML contains a changed config model ID and notifies TemplateHub.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.CFEViewModels;
using CALLAREL.DataManagerModel;
using CALLAREL.Exceptions;
using CALLAREL.Extensions;
using CALLAREL.FileRepository;
using CALLAREL.IdentityModels;
using CALLAREL.TemplateManagerModel;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateRespositories;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Xml.Linq;
using System.Xml.Schema;

namespace CALLAREL.TemplateRepositories
{
    /// <summary>
    /// Repository for template rows and their files. Instances hold the current principal and a
    /// lazily filled permission cache, so one instance serves one user.
    /// </summary>
    public class EditableTemplateRepository : IEditableTemplateRepository
    {
        /// <summary>
        /// Supplies CurrentConfigurationRelease for the published-configuration check and is passed
        /// to every reflected template model constructor.
        /// </summary>
        private readonly IDeviceConfigurationRepository _configuration;
        /// <summary>
        /// Its Reference property is passed to each reflected template model constructor.
        /// </summary>
        private readonly IReferenceRepository _reference;
        /// <summary>
        /// Provides the current ship ID that scopes the listing, review, recent-arrangement and
        /// text-reference queries.
        /// </summary>
        private readonly IAppSettingsRepository _appSettings;
        /// <summary>
        /// Backing field for _FileRepository, which builds it on first use.
        /// </summary>
        private TemplateFileRepository _templateFileRepository;
        /// <summary>
        /// File store handed to TemplateFileRepository when _FileRepository builds it.
        /// </summary>
        private ICallarelFileRepository _fileRepository;
        /// <summary>
        /// Principal used for ownership, role and authentication checks. GetUserIdAsGuid turns its
        /// identity into the GUID stored in owner_id.
        /// </summary>
        private IPrincipal _currentUser;
        /// <summary>
        /// Built once in the constructor from the same configuration and reference repositories.
        /// Only the data-source overload of CreateTemplateOfType uses it.
        /// </summary>
        private DefaultTemplateModelOptimizerFactory _templateOptimizer;
        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Cache of every permission row keyed by permission_name, filled on the first read of
        /// _Permissions and kept for the life of this instance.
        /// </summary>
        private IDictionary<string, permission> _permissions;

        /// <summary>
        /// Stores the injected dependencies. The optimizer factory is built right away, but the
        /// template file repository waits for its first use.
        /// </summary>
        public EditableTemplateRepository(IDeviceConfigurationRepository config, IReferenceRepository reference, IPrincipal currentUser, IAppSettingsRepository appSettings, ICallarelFileRepository fileRepo, IReferenceDataSources refDSources)
        {
            _configuration = config;
            _reference = reference;
            _currentUser = currentUser;
            _appSettings = appSettings;
            _fileRepository = fileRepo;

            _templateOptimizer = new DefaultTemplateModelOptimizerFactory(config, reference, refDSources);
        }

        #region IRepository Stuff

        /// <summary>
        /// Returns a deferred query over the given context. Callers must enumerate it before
        /// disposing that context, and they can chain Include or ordering onto it first.
        /// </summary>
        public IQueryable<template> FindBy(Expression<Func<template, bool>> predicate, callarelEntities context)
        {
            var entities = context.Set<template>().Where(predicate);
            return entities;
        }

        /// <summary>
        /// Find on a fresh context always queries the database. It returns null when no template
        /// has that key.
        /// </summary>
        public template SelectById(Guid id)
        {
            using (callarelEntities context = new callarelEntities())
            {
                return context.Set<template>().Find(id);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Creates the TemplateFileRepository on first access and reuses it, so every file call on
        /// this instance goes through one wrapper around _fileRepository.
        /// </summary>
        private TemplateFileRepository _FileRepository
        {
            get
            {
                if (_templateFileRepository == null)
                {
                    _templateFileRepository = new TemplateFileRepository(_fileRepository);
                }
                return _templateFileRepository;
            }
        }

        /// <summary>
        /// Opens a context on every read but queries only while the cache is null. Later reads
        /// return the same dictionary, so permission rows added afterwards are not seen by this
        /// instance.
        /// </summary>
        private IDictionary<string, permission> _Permissions
        {
            get
            {
                using (callarelEntities context = new callarelEntities())
                {
                    if (_permissions == null)
                    {
                        // ToDictionary throws if two permission rows share a name, because names
                        // become the keys.
                        _permissions = context.permissions.ToDictionary(x => x.permission_name, y => y);
                    }

                    return _permissions;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Eager-loads template_type so the caller can read it after the context is disposed.
        /// Returns null for an unknown ID.
        /// </summary>
        public template GetTemplateWithType(Guid id)
        {
            using (callarelEntities context = new callarelEntities())
            {
                return context.template.Include(t => t.template_type).FirstOrDefault(t => t.template_id == id);
            }
        }

        /// <summary>
        /// Builds lightweight view models, without reflection, for templates of one type on the
        /// current ship that the user may view. Each row also gets a deletion dialog computed
        /// against the same open context.
        /// </summary>
        public IEnumerable<EditableTemplateViewModel> GetCurrentTemplateViewModelssOfTypeId(int typeId)
        {
            _logger.Debug("Looking for templates of type id {0}", typeId);

            // Refuses to list templates until a configuration release exists, and throws
            // NoPublishedConfigurationsException instead of returning an empty list.
            if (_configuration.CurrentConfigurationRelease == null)
            {
                _logger.Warn("No current configuration when getting templates of type id {0}", typeId);
                throw new NoPublishedConfigurationsException("Must publish a configuration before working with Templates");
            }

            Guid userGuid = _currentUser.Identity.GetUserIdAsGuid();
            int shipID = _appSettings.GetCurrentShipID();

            using (callarelEntities context = new callarelEntities())
            {
                // Including permission loads each row's permission in the same query, because the
                // loop reads permission_name for every entity.
                List<template> entities = FindBy(x => x.ship_id == shipID && x.template_type_id == typeId, context).Include(t => t.permission).ToList();

                List<EditableTemplateViewModel> viewmodels = new List<EditableTemplateViewModel>();

                foreach (template entity in entities)
                {
                    // Gives "ReadWrite" for the owner or an admin, otherwise the template's own
                    // permission name. Templates without "Read" in that name are skipped.
                    string permissions = getPermissionsForCurrentUser(entity.owner_id, entity.permission.permission_name);
                    if (canView(permissions))
                    {
                        // CanView is set to true because only viewable rows reach this point.
                        // LastUsed falls back to DateTime.MinValue when the template has never
                        // been run. OwnerName is "None" when no user is linked.
                        viewmodels.Add(new EditableTemplateViewModel()
                        {
                            CanEdit = canEdit(permissions),
                            CanView = true,
                            TemplateDescription = entity.description,
                            IsOwner = entity.owner_id == _currentUser.Identity.GetUserIdAsGuid(),
                            TemplateKeywords = entity.keywords,
                            LastUsed = entity.last_used_date ?? DateTime.MinValue,
                            TemplateName = entity.template_name,
                            NeedsSourcesReview = entity.needs_review,
                            OwnerName = entity.user != null ? entity.user.user_name : "None",
                            TemplateId = entity.template_id,
                            DeletionDialog = getDeletionDialog(entity, context)
                        });
                    }
                }
                // The list is built inside the using block, so getDeletionDialog has already run
                // its queries before the context closes.
                if (viewmodels.Count == 0)
                {
                    _logger.Info("No templates of type id {0}", typeId);
                    return Enumerable.Empty<EditableTemplateViewModel>();
                }
                else
                {
                    return viewmodels;
                }
            }
        }

        /// <summary>
        /// Same filter and published-configuration precondition as the view-model variant. Each
        /// visible row is turned into its concrete EditableTemplateModel, and any template whose
        /// class or XML cannot be loaded makes the whole call throw.
        /// </summary>
        public IEnumerable<EditableTemplateModel> GetCurrentTemplatesOfTypeId(int typeId)
        {
            _logger.Debug("Looking for templates of type id {0}", typeId);

            if (_configuration.CurrentConfigurationRelease == null)
            {
                _logger.Warn("No current configuration when getting templates of type id {0}", typeId);
                throw new NoPublishedConfigurationsException("Must publish a configuration before working with Templates");
            }

            Guid userGuid = _currentUser.Identity.GetUserIdAsGuid();
            int shipID = _appSettings.GetCurrentShipID();

            using (callarelEntities context = new callarelEntities())
            {
                // Permission is included because CanViewTemplate(template) reads
                // permission.permission_name for every row.
                List<template> entities = FindBy(x => x.ship_id == shipID && x.template_type_id == typeId, context).Include(t => t.permission).ToList();

                List<EditableTemplateModel> templateModels = new List<EditableTemplateModel>();

                foreach (template entity in entities)
                {
                    // The private entity overload applies the same owner, admin and role rules as
                    // getPermissionsForCurrentUser.
                    if (CanViewTemplate(entity))
                    {
                        EditableTemplateModel tmplt = CreateEditableTemplateModel(entity);
                        templateModels.Add(tmplt);
                    }
                }
                if (templateModels.Count == 0)
                {
                    _logger.Info("No templates of type id {0}", typeId);
                    return Enumerable.Empty<EditableTemplateModel>().AsEnumerable<EditableTemplateModel>();
                }
                else
                {
                    return templateModels;
                }
            }
        }

        /// <summary>
        /// Uses only the type's ID, so the passed type object need not be attached to any context.
        /// </summary>
        public IEnumerable<EditableTemplateModel> GetCurrentTemplatesOfType(template_type type)
        {
            return GetCurrentTemplatesOfTypeId(type.template_type_id);
        }

        /// <summary>
        /// Lists viewable templates on the current ship whose needs_review flag is set. Each one
        /// becomes an ID/name pair tagged with its type name.
        /// </summary>
        public IEnumerable<DTObj<Guid>> GetTemplatesNeedingReview()
        {
            _logger.Debug("Looking for templates needing review.");

            int shipID = _appSettings.GetCurrentShipID();
            using (callarelEntities context = new callarelEntities())
            {
                List<template> arrangements = new List<template>();
                // needs_review is set by MarkAsNeedsReview, which UpdateTemplatesOnPublish calls,
                // and cleared again by AddOrUpdate.
                List<template> entities = FindBy(x => x.ship_id == shipID
                                                    && x.needs_review == true,
                                                    context)
                                                        .Include(t => t.permission)
                                                        .ToList();

                foreach (template t in entities)
                {
                    if (CanViewTemplate(t)) arrangements.Add(t);
                }

                if (arrangements.Any())
                {
                    // template_type is not included in the query. This projection is materialized
                    // by ToList while the context is still open.
                    return arrangements.Select(t => new DTObj<Guid>() { ID = t.template_id, Name = t.template_name, Tag = t.template_type.template_type_name }).ToList();
                }
                else
                {
                    return Enumerable.Empty<DTObj<Guid>>();
                }
            }
        }

        /// <summary>
        /// Returns up to numberToLimit viewable templates of type id 9 on the current ship, most
        /// recently used first. userID is only written to the debug log.
        /// </summary>
        public IEnumerable<DTObj<Guid>> GetRecentWindowArrangements(Guid? userID, int numberToLimit = 10)
        {
            _logger.Debug("Looking for recent arrangements for user: {0}", userID.HasValue ? userID.Value.ToString() : " - All users - ");

            int shipID = _appSettings.GetCurrentShipID();
            using (callarelEntities context = new callarelEntities())
            {
                List<template> arrangements = new List<template>();
                // Sorting happens in the query before the permission filter, so the limit counts
                // only templates the user can see. For example, with numberToLimit 10 and 15
                // visible rows, the first 10 by last_used_date are kept.
                List<template> entities = FindBy(x => x.ship_id == shipID
                                                    && x.template_type_id == 9,
                                                    context)
                                                        .Include(t => t.permission)
                                                        .OrderByDescending(x => x.last_used_date)
                                                        .ToList();

                // The limit is checked after each add, so a numberToLimit of zero or less still
                // returns the first visible template.
                int count = 0;
                foreach (template t in entities)
                {
                    if (CanViewTemplate(t))
                    {
                        arrangements.Add(t); count++;
                        if (count >= numberToLimit) break;
                    }
                }

                if (arrangements.Any())
                {
                    return arrangements.Select(t => new DTObj<Guid>() { ID = t.template_id, Name = t.template_name, Tag = t.template_type.template_type_name}).ToList();
                }
                else
                {
                    return Enumerable.Empty<DTObj<Guid>>();
                }
            }
        }

        /// <summary>
        /// Get the template types that are widgets
        /// in the list, the keywords are separated by comma.
        /// N.B.: IMPORTANT: Any new types added to CALLAREL must either have a id < 24 or the explicit widget keywords.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<template_type> GetEditableTemplateTypes()
        {
            // Returns every template type with an ID below 24, sorted by name. The result is
            // materialized before the context closes.
            using (callarelEntities context = new callarelEntities())
            {
                IQueryable<template_type> types =
                    context.template_type.Where(t => t.template_type_id < 24).OrderBy(t => t.template_type_name).AsQueryable();
                return types.ToList();
            }
        }

        /// <summary>
        /// Builds on the editable types, so a widget type must also pass the ID rule there.
        /// </summary>
        public IEnumerable<template_type> GetWidgetTemplateTypes()
        {
            var types = GetEditableTemplateTypes().ToList();

            // Keeps only types flagged is_widget_layoutable.
            types.RemoveAll(x => !x.is_widget_layoutable);

            return types;
        }

        /// <summary>
        /// Stamps the current UTC time. Because its Kind is Utc, the ToUniversalTime call in the
        /// overload leaves it unchanged.
        /// </summary>
        public void UpdateLastRunTime(Guid id)
        {
            UpdateLastRunTime(id, DateTime.UtcNow);
        }

        /// <summary>
        /// Stores the timestamp as UTC. A timestamp of Local or Unspecified kind is converted as if
        /// it were local time. An unknown ID changes nothing, and SaveChanges then writes nothing.
        /// </summary>
        public void UpdateLastRunTime(Guid id, DateTime timestamp)
        {
            using (callarelEntities context = new callarelEntities())
            {
                template entity = context.Set<template>().Find(id);

                if (entity != null)
                {
                    entity.last_used_date = timestamp.ToUniversalTime();
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Sets needs_review on one template and saves at once. An unknown ID is ignored. Each call
        /// opens its own context, so UpdateTemplatesOnPublish saves once per match.
        /// </summary>
        public void MarkAsNeedsReview(Guid templateId)
        {
            using (callarelEntities context = new callarelEntities())
            {
                template entity = context.Set<template>().Find(templateId);

                if (entity != null)
                {
                    entity.needs_review = true;
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Looks up the type named "Screen Layout" on every access. First throws
        /// InvalidOperationException if no such row exists.
        /// </summary>
        public int ScreenLayoutTemplateTypeId
        {
            get
            {
                using (callarelEntities context = new callarelEntities())
                {
                    return context.template_type.First(x => x.template_type_name == "Screen Layout").template_type_id;
                }
            }
        }

        /// <summary>
        /// Looks up the type named "Widget Group" on every access. It throws the same way when the
        /// row is missing.
        /// </summary>
        public int WidgetGroupTemplateTypeId
        {
            get
            {
                using (callarelEntities context = new callarelEntities())
                {
                    return context.template_type.First(x => x.template_type_name == "Widget Group").template_type_id;
                }
            }
        }

        /// <summary>
        /// Checks the name against every template on every ship and of every type, with both sides
        /// trimmed. For example, "  Alpha " is rejected when a template named "Alpha" exists. A
        /// null name throws at Trim.
        /// </summary>
        public bool IsValidTemplateName(string name, out string msg)
        {
            msg = string.Empty;
            bool rv = true;

            using (callarelEntities context = new callarelEntities())
            {
                _logger.Debug("Ensuring uniquness of template name");
                name = name.Trim();
                if (context.template.Any(t => t.template_name.Trim() == name))
                {
                    msg = "Template Name is already in use!";
                    rv = false;
                }
            }

            return rv;
        }

        /// <summary>
        /// Unlike IsValidTemplateName, the name is compared exactly, without trimming or a ship
        /// filter, and the template's type plays no part. The name is valid when no template has it
        /// or when the template being checked is one of those that do.
        /// </summary>
        public bool IsValidTemplateNameAndType(string name, Guid templateId, out string message)
        {
            message = string.Empty;
            bool rv = true;

            using (callarelEntities context = new callarelEntities())
            {
                IQueryable<template> templates = FindBy(x => x.template_name == name, context);

                // If templateId is among the matches, All is false and the name passes. This is
                // how renaming a template to its own current name is allowed.
                if (templates.Any() && templates.All(x => x.template_id != templateId))
                {
                    message = "There already exists a template with the name " + name;
                    rv = false;
                }
            }

            return rv;
        }

        /// <summary>
        /// Builds an unsaved template entity in memory and wraps it in its concrete model. Nothing
        /// is added to the context, so the template only reaches the database through AddOrUpdate.
        /// </summary>
        public EditableTemplateModel CreateTemplateOfType(int templateType)
        {
            using (callarelEntities context = new callarelEntities())
            {
                _logger.Debug("Creating new template of type {0}", templateType);
                // If no type has this ID, ttype is null and CreateEditableTemplateModel fails when
                // it reads the type's model class names.
                template_type ttype = context.template_type.FirstOrDefault(x => x.template_type_id == templateType);

                // A new GUID is assigned here, and ship and owner come from the current settings
                // and user. needs_review and the name stay at their defaults until the model fills
                // them in.
                template template = new template()
                {
                    ship_id = _appSettings.GetCurrentShipID(),
                    template_id = Guid.NewGuid(),
                    template_type_id = templateType,
                    template_type = ttype,
                    owner_id = _currentUser.Identity.GetUserIdAsGuid()
                };

                // template_xml is still null, so the schema check and LoadXml are skipped for a
                // new template.
                return CreateEditableTemplateModel(template);
            }
        }

        /// <summary>
        /// Creates the blank model first, then lets the optimizer replace or adjust it for the
        /// given data sources through the ref parameter.
        /// </summary>
        public EditableTemplateModel CreateTemplateOfType(int templateType, Guid[] dataSourceIDs)
        {
            EditableTemplateModel model = CreateTemplateOfType(templateType);

            // Passed by ref, so model may refer to a different instance after this call.
            _templateOptimizer.Optimize(ref model, dataSourceIDs);

            return model;
        }

        /// <summary>
        /// Matches the view-model type name against template_viewmodel_type and creates a blank
        /// template of that type.
        /// </summary>
        public EditableTemplateModel CreateTemplateFromViewModelTypeName(string typeName)
        {
            using (callarelEntities context = new callarelEntities())
            {
                _logger.Debug("looking for template type that matches view model {0} ", typeName);
                template_type ttype = context.template_type.FirstOrDefault(x => x.template_viewmodel_type == typeName);

                if (ttype != null)
                {
                    _logger.Trace("Returning a model template of type {0}({1})", ttype.template_type_id, ttype.template_type_name);
                    return CreateTemplateOfType(ttype.template_type_id);
                }
                // Returns null, rather than throwing, when no type declares this view-model name.
                return null;
            }
        }

        /// <summary>
        /// Saves the model's template entity as an insert or an update. It first sets the owner,
        /// requires the current user to exist in the users table and clears needs_review, then
        /// stages deferred file links and saves everything in one SaveChanges call.
        /// </summary>
        public void AddOrUpdate(EditableTemplateModel model)
        {
            using (callarelEntities context = new callarelEntities())
            {
                // UpdateTemplate gives back the template entity that the model's current values
                // are written to. That entity is what gets saved.
                template template = model.UpdateTemplate();

                #region Make sure the owner is set
                // The owner is filled in only when the entity has none, so saving someone else's
                // template does not take it over.
                Guid userId = _currentUser.Identity.GetUserIdAsGuid();
                user user = context.users.FirstOrDefault(x => x.Id == userId);
                if (userId != null && template.owner_id == null) { template.owner_id = user.Id; }
                #endregion

                #region Make sure the owner user exists
                // A principal with no matching users row stops the save before anything is staged.
                if (user == null)
                {
                    throw new InvalidOperationException(string.Format("No logged in user, cannot perform AddOrUpdate for template {0}", template.template_id));
                }
                #endregion

                #region Make sure the template needs review flag is set to false.
                // Saving through this method counts as reviewing, so any flag set by a publish is
                // cleared on every save.
                template.needs_review = false;
                #endregion

                // The Migrations AddOrUpdate extension matches the entity by primary key. It marks
                // the entity Added when no row exists; otherwise it copies the values onto the row
                // it loaded.
                context.Set<template>().AddOrUpdate(template);

				// An added template brings its type along as added too, which inserted a copy of the
				// type; an update copies the values onto the copy AddOrUpdate loaded and leaves this
				// one out (attaching the type with this template in its graph clashed with that copy).
				if (context.Entry(template).State == EntityState.Added && context.Entry(template.template_type).State != EntityState.Unchanged)
				{
                    context.Entry(template.template_type).State = EntityState.Unchanged;
				}

                // Staged on the same context before SaveChanges, so the file links and the
                // template row are written together.
                _FileRepository.AddDeferredTemplates(template.template_id, context);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns null for Guid.Empty and for unknown IDs. Otherwise it builds the concrete model
        /// for the template.
        /// </summary>
        public EditableTemplateModel GetTemplateModel(Guid id, bool refreshFromDB = false)
        {
            using (callarelEntities context = new callarelEntities())
            {
                // Guid.Empty is rejected before any database lookup.
                if (id == Guid.Empty)
                {
                    _logger.Info("Trying to load empty template id {0}", id);
                    return null;
                }
                template model = context.Set<template>().Find(id);
                if (model != null)
                {
                    // The context is new, so Find has already queried the database. Reload issues
                    // one more query for the same row.
                    if (refreshFromDB) context.Entry<template>(model).Reload();

                    return CreateEditableTemplateModel(model);
                }
                _logger.Info("Trying to load unknown template id {0}", id);
                return null;
            }
        }

        /// <summary>
        /// Builds the model class named by the template's type via reflection and loads the
        /// template's XML into it. It expects model.template_type to be set.
        /// </summary>
        public EditableTemplateModel CreateEditableTemplateModel(template model)
        {
            const string SKIP_XML_VALIDATE_KEY = "CALLAREL.SkipTemplateXmlValidate";

            // Read on every call. The values "true" or "yes", in any letter case, turn off schema
            // validation.
            string skipXmlValidate = ConfigurationManager.AppSettings[SKIP_XML_VALIDATE_KEY];

            EditableTemplateModel viewModelEntity = null;
            string typeInfo = null;
            try
            {
                // Type.GetType accepts an assembly-qualified name of the form "Namespace.Class,
                // Assembly". It returns null, rather than throwing, when the type cannot be found.
                typeInfo = string.Format("{0}, {1}", model.template_type.template_model_type, model.template_type.template_model_assembly);

                // First we create the concrete class type for this template
                Type classType = Type.GetType(typeInfo);

                if (classType == null)
                {
                    throw new TemplateModelClassActivationException("Unable to create a " + typeInfo + "; unable to create type");
                }

                // The model class must have a public constructor whose parameter types match these
                // four exactly, in this order. Any other signature yields a null ConstructorInfo.
                Type[] constructorTypes = new Type[] { typeof(template), typeof(CALLAREL.CFEModel.Models.ReferenceModel), typeof(IDeviceConfigurationRepository), typeof(ITemplateFileRepository) };
                object[] constructorArgs = new object[] { model, _reference.Reference, _configuration, _FileRepository };

                // GetConstructor searches public instance constructors only.
                ConstructorInfo templateConstructor = classType.GetConstructor(constructorTypes);
                if (templateConstructor != null)
                {
                    object instance = templateConstructor.Invoke(constructorArgs);

                    // The cast with as gives null when the class is not an EditableTemplateModel.
                    // That case is handled below.
                    viewModelEntity = instance as EditableTemplateModel;
                }
                else
                {
                    throw new TemplateModelClassActivationException("Unable to create a " + typeInfo + "; no constructor that takes a template");
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including the activation exceptions thrown above,
                // is logged and wrapped in a new TemplateModelClassActivationException that keeps
                // the original as its inner exception.
                _logger.Error(ex, "Unable to instantiate " + model.template_type.template_model_type);
                throw new TemplateModelClassActivationException("Unable to instantiate " + model.template_type.template_model_type, ex);
            }

            // Reached with null when the reflected object was not an EditableTemplateModel.
            if (viewModelEntity != null)
            {
                if (model.template_xml != null)
                {
                    // Validation runs only when it is not turned off by the setting and a schema
                    // set has been loaded. Otherwise the XML goes straight to LoadXml.
                    if ((string.IsNullOrWhiteSpace(skipXmlValidate) || (skipXmlValidate.ToLower() != "true" && skipXmlValidate.ToLower() != "yes")) && schemata != null)
                    {
                        // validate schema before loading
                        XDocument doc = XDocument.Parse(model.template_xml);
                        List<string> errors = new List<string>();

                        // With a handler supplied, Validate reports each schema error to it
                        // instead of throwing on the first one, so all messages are gathered.
                        doc.Validate(schemata, (o, e) =>
                        {
                            errors.Add(e.Message);
                        });

                        // Any schema error stops the load with TemplateXmlParsingFailureException.
                        // The full XML is written only at Trace level.
                        if (errors.Any())
                        {
                            _logger.Error("Unable to validate {0} : {1} ", model.template_type.template_model_type, string.Join(";", errors));
                            _logger.Trace("Bad XML: {0}", model.template_xml);
                            throw new TemplateXmlParsingFailureException("Unable to validate xml for" + model.template_type.template_model_type);
                        }
                    }

                    // The model parses its own XML. A null template_xml skips this, and the model
                    // keeps its constructor state.
                    viewModelEntity.LoadXml(model.template_xml);
                }
                viewModelEntity.TemplateTypeName = model.template_type.template_type_name;
                // A template that has never been run gets DateTime.MinValue, the same fallback the
                // list view models use.
                viewModelEntity.LastUsed = model.last_used_date ?? DateTime.MinValue;

                // override name to be in sync with EditableTemplateModel entity
                viewModelEntity.Title = viewModelEntity.Name;
            }
            else
            {
                _logger.Error("Unable to instantiate " + model.template_type.template_model_type);
                throw new TemplateModelClassActivationException("Unable to instantiate " + model.template_type.template_model_type);
            }
            return viewModelEntity;
        }

        /// <summary>
        /// Lets the model build its own view model, then overwrites the identity, ownership and
        /// permission fields. Access is computed for the current user by the model-based overloads.
        /// </summary>
        public EditableTemplateViewModel ToViewModel(EditableTemplateModel model, Guid embedderId = new Guid())
        {
            // The embedder ID is passed both to the model's own conversion and set directly
            // afterwards, so the returned value always carries it.
            EditableTemplateViewModel viewmodel = model.ToViewModel(embedderId);
            viewmodel.TemplateDescription = model.Description;
            viewmodel.EmbedderId = embedderId;
            viewmodel.TemplateKeywords = model.Keywords;
            viewmodel.TemplateName = model.Name;
            viewmodel.TemplateId = model.Id;

            viewmodel.CanEdit = CanEditTemplate(model);
            // Being able to edit implies being able to view, so the view check runs only when
            // editing is denied.
            viewmodel.CanView = viewmodel.CanEdit || CanViewTemplate(model);
            viewmodel.IsOwner = model.Owner != null && model.Owner.Id == _currentUser.Identity.GetUserIdAsGuid();
            // A model with no permission name gets the name of the cached "None" permission. That
            // lookup throws KeyNotFoundException if no such row exists.
            viewmodel.PermissionName = model.PermissionName ?? _Permissions["None"].permission_name;
            viewmodel.OwnerName = model.Owner != null ? model.Owner.user_name : "None";
            viewmodel.TemplateTypeName = model.TemplateTypeName;
            viewmodel.NeedsSourcesReview = model.NeedsSourcesReview;
            viewmodel.LastUsed = model.LastUsed;
            viewmodel.Title = model.Title;

            return viewmodel;
        }

        /** Permissions related stuff **/

        public bool CanEditTemplate(EditableTemplateModel template)
        {
            // A null model cannot be edited. A model with no owner can be edited by anyone.
            // Otherwise the owner and permission name decide through getPermissionsForCurrentUser.
            if (template == null)
                return false;

            else if (template.Owner == null)
            {
                // I think this sin't a good default; current user should ALWYS be set
                return true;
            }
            else
            {
                string permissions = getPermissionsForCurrentUser(template.Owner.Id, template.PermissionName);
                return canEdit(permissions);
            }
        }

        /// <summary>
        /// Loads the template by ID on a new context. The ?. passes a null permission name when the
        /// template has no permission linked.
        /// </summary>
        public bool CanEditTemplate(Guid templateId)
        {
            using (callarelEntities context = new callarelEntities())
            {
                template template = context.template.Find(templateId);
                string permissions = getPermissionsForCurrentUser(template.owner_id, template.permission?.permission_name);

                return canEdit(permissions);
            }
        }

        /// <summary>
        /// Entity overload used within this class. A null entity cannot be edited.
        /// </summary>
        private bool CanEditTemplate(template template)
        {
            if (template == null)
                return false;

            string permissions = getPermissionsForCurrentUser(template.owner_id, template.permission?.permission_name);

            return canEdit(permissions);
        }

        /// <summary>
        /// Same rules as the model-based edit check, but tests the resolved permission for "Read".
        /// </summary>
        public bool CanViewTemplate(EditableTemplateModel template)
        {
            if (template == null)
                return false;

            else if (template.Owner == null)
            {
                // I think this sin't a good default; current user should ALWYS be set
                return true;
            }
            else
            {
                string permissions = getPermissionsForCurrentUser(template.Owner.Id, template.PermissionName);
                return canView(permissions);
            }
        }

        /// <summary>
        /// Loads the template and applies the private entity overload. An unknown ID gives false.
        /// </summary>
        public bool CanViewTemplate(Guid templateId)
        {
            using (callarelEntities context = new callarelEntities())
            {
                var t = context.template.Find(templateId);
                return CanViewTemplate(t);
            }
        }

        /// <summary>
        /// A null entity cannot be viewed. The permission navigation is read directly, so callers
        /// usually include it in their query.
        /// </summary>
        private bool CanViewTemplate(template template)
        {
            if (template == null)
                return false;

            string permissions = getPermissionsForCurrentUser(template.owner_id, template.permission.permission_name);
            return canView(permissions);
        }

        /// <summary>
        /// Returns the raw permission name for an ownerless model. Otherwise it returns the name
        /// resolved for the current user.
        /// </summary>
        public string GetPermissions(EditableTemplateModel template)
        {
            if (template.Owner == null) return template.PermissionName;
            else return getPermissionsForCurrentUser(template.Owner.Id, template.PermissionName);
        }

        /// <summary>
        /// Works out the effective permission of a named user, not the current principal, on one
        /// template. It compares the user's role IDs, as strings, with the three constants below.
        /// Any failure, such as an unknown template or user, is logged and null is returned.
        /// </summary>
        public TemplateRightsForUser GetTemplateRightsForUser(Guid templateID, string userName)
        {
            _logger.Trace("Call to GetTemplateRightsForUser made for templateID {0}", templateID);

            // Compared with role_id.ToString(), which formats a Guid in lowercase "D" form.
            const string roleIdStringSystem = "00000000-5c55-0000-7653-000000000000";
            const string roleIdStringDeveloper = "00000000-5c55-0000-7653-000000000010";
            const string roleIdStringAdministrator = "00000000-5c55-0000-7653-000000000050";

            try
            {
                using (callarelEntities context = new callarelEntities())
                {
                    //Get the permission ID for the template
                    template _template = context.template
                        .Include("permission")
                        .First(t => t.template_id == templateID);
                    // user_role is included so the role checks below need no further queries. An
                    // unknown user name gives null here.
                    user _user = context.users
                        .Include("user_role")
                        .FirstOrDefault(u => u.user_name == userName);
                    // Templates owned by the system account follow separate rules and return
                    // early.
                    if (_template.owner_id == ReferenceModel.SYSTEM_Account_UserID)
                    {
                        // A "None" permission on a system template is raised to the "Read" row for
                        // privileged users. Any other permission is kept. If no "Read" row exists,
                        // this is null and the property reads below throw into the catch.
                        permission permOtherUsersGetThis = _template.permission.permission_name != "None" ? _template.permission : context.permissions.FirstOrDefault(p => p.permission_name == "Read");
                        // Only users with the Developer or System role get the raised permission.
                        // Everyone else, administrators included, gets the template's stored
                        // permission, which may be "None".
                        permission actualPermission = _user.user_role.Any(r => r.role_id.ToString() == roleIdStringDeveloper || r.role_id.ToString() == roleIdStringSystem) ? permOtherUsersGetThis : _template.permission;
                        return new TemplateRightsForUser()
                        {
                            OwnerUserID = _template.owner_id,
                            PermissionID = actualPermission.permission_id,
                            PermissionName = actualPermission.permission_name,
                            ReferencedUserID = _user.Id,
                            ReferencedUserName = userName,
                            TemplateID = templateID
                        };
                    }
                    //Set default, writable permissions before checking administrative permissions, to ensure that if there was a problem getting the actual template permissions for this user
                    //that the default permissions will be returned in order to get the system back into a sane state (so someone can get in and fix it)
                    int templatePermissionsID = 2;
                    // The owner keeps this default. So does any user holding one of the three
                    // listed roles on someone else's template.
                    string templatePermissionsName = "ReadWrite";
                    // Only non-owners without a listed role fall through to the template's own
                    // permission. For example, a plain user on another person's "Read" template
                    // gets that row's ID and the name "Read".
                    if (_user.Id != _template.owner_id)
                    {
                        //If the user isn't the owner, then the user must have developer or administrator permissions to maintain read-write access over
                        //someone else's template
                        if (!_user.user_role.Any(r => r.role_id.ToString() == roleIdStringSystem || r.role_id.ToString() == roleIdStringDeveloper || r.role_id.ToString() == roleIdStringAdministrator))
                        {
                            //If the user doesn't have these permissions, then check to see what their permissions should be by querying the template's permissions
                            if (_template.permission != null)
                            {
                                // If the template has no permission linked, the "ReadWrite"
                                // default stays even for such a user.
                                templatePermissionsID = _template.permission.permission_id;
                                templatePermissionsName = _template.permission.permission_name;
                            }
                        }
                    }
                    // Ownership, permission and user identity are returned together for the caller
                    // to use.
                    return new TemplateRightsForUser()
                    {
                        OwnerUserID = _template.owner_id,
                        PermissionID = templatePermissionsID,
                        PermissionName = templatePermissionsName,
                        ReferencedUserID = _user.Id,
                        ReferencedUserName = userName,
                        TemplateID = templateID
                    };
                }
            }
            catch (Exception e)
            {
                // Errors are swallowed after logging, so callers must treat a null result as a
                // failure.
                _logger.Error(e, "Error in call to GetTemplateRightsForUser made for templateID {0}", templateID);
            }
            // Reached only through the catch, since both success paths return earlier.
            return null;
        }

        /// <summary>
        /// Resolves the permission name the current user gets on a template. Unauthenticated users
        /// get the template's permission name as is. On system-owned templates, Developer and
        /// System role holders have "None" raised to "Read". Everyone else gets "ReadWrite" when
        /// they own the template or are admins, and the template's permission otherwise.
        /// </summary>
        private string getPermissionsForCurrentUser(Guid templateOwnerID, string templateOtherPermissionName)
        {
            // Checked first, so an anonymous principal never gets owner or admin rights.
            if (!_currentUser.Identity.IsAuthenticated)
            {
                return templateOtherPermissionName;
            }
            else if (templateOwnerID == ReferenceModel.SYSTEM_Account_UserID)
            {
                // Role check through IsInAnyRoles with "Developer" and "System". A null principal
                // counts as not in the roles.
                bool isUserSystemOrDeveloper = _currentUser != null ? _currentUser.IsInAnyRoles(new string[] { "Developer", "System" }) : false;
                // Only the exact name "None" is raised. For example, ("None", Developer) gives
                // "Read", while ("None", a plain user) stays "None".
                string editedTemplatePermissionName = templateOtherPermissionName == "None" && isUserSystemOrDeveloper ? "Read" : templateOtherPermissionName;
                return editedTemplatePermissionName;

            }
            else
            {
                // Admin status does not reach system-owned templates, because the branch above
                // returns first.
                return _currentUser.Identity.GetUserIdAsGuid() == templateOwnerID || isUserAdmin() ? "ReadWrite" : templateOtherPermissionName;
            }
        }

        /// <summary>
        /// Substring test, so both "Read" and "ReadWrite" allow viewing, and "None" does not.
        /// </summary>
        private bool canView(string permissions)
        {
            return permissions.Contains("Read");
        }

        /// <summary>
        /// Substring test, so only names containing "Write", such as "ReadWrite", allow editing.
        /// </summary>
        private bool canEdit(string permissions)
        {
            return permissions.Contains("Write");
        }

        /// <summary>
        /// Finds a name of the form start + number that no template uses yet, searching all ships
        /// and types. With no name starting with start, the prefix itself is returned with its
        /// trailing dashes and spaces removed, so the default gives "New Template".
        /// </summary>
        public string GetUniqueTemplateName(string start = "New Template-")
        {
            using (callarelEntities context = new callarelEntities())
            {
                // StartsWith here is translated into the database query, so only candidate names
                // are brought into memory.
                string[] templateNames = FindBy(x => x.template_name.StartsWith(start), context)
                    .OrderBy(x => x.template_name)
                    .Select(x => x.template_name)
                    .ToArray();

                // For example, with no names starting with "New Template-", the result is "New
                // Template".
                if (!templateNames.Any()) return start.TrimEnd('-').Trim();

                // The search starts past the count of matches. For example, with "New Template-1"
                // and "New Template-2" taken, it tries 3 and returns "New Template-3". With "New
                // Template-2" and "New Template-3" taken, 3 is in use, so it returns "New
                // Template-4".
                int number = templateNames.Length + 1;

                while (templateNames.Contains(start + number.ToString()))
                    number++;

                return start + number.ToString();
            }
        }

        /// <summary>
        /// Like the prefix overload, but names are "New " + type name + " " + number, and only
        /// templates of that type are counted. An unknown type ID falls back to the "New Template-"
        /// scheme.
        /// </summary>
        public string GetUniqueTemplateName(int templateTypeId)
        {
            using (callarelEntities context = new callarelEntities())
            {
                template_type type = context.template_type.FirstOrDefault(x => x.template_type_id == templateTypeId);

                // Delegates to the prefix overload, which uses its own empty-case rule.
                if (type == null) return GetUniqueTemplateName("New Template-");

                // For a type named "Gauge", the prefix is "New Gauge ".
                string newName = "New " + type.template_type_name + " ";

                string[] templateNames = FindBy(x => (x.template_name.StartsWith(newName) && x.template_type_id == type.template_type_id), context)
                    .OrderBy(x => x.template_name)
                    .Select(x => x.template_name)
                    .ToArray();

                // Here an empty result still gets a number. For example, with no "New Gauge "
                // names, the result is "New Gauge 1".
                int number = templateNames.Length + 1;

                while (templateNames.Contains(newName + number.ToString()))
                {
                    number++;
                }

                return newName + number.ToString();
            }
        }

        /// <summary>
        /// Deletes a template, returning an empty string on success or a message saying why it did
        /// not. Event data always blocks deletion. Trigger actions block it unless
        /// deleteGisTriggerActions is true, in which case they are removed as well, together with
        /// any trigger definitions left with no actions.
        /// </summary>
        public string DeleteById(Guid id, bool deleteGisTriggerActions = false)
        {
            template template;
            string result;

            using (callarelEntities context = new callarelEntities())
            {
                template = FindBy(x => x.template_id == id, context).FirstOrDefault();

                if (template != null)
                {
                    // The permission check loads the template again on its own context and uses
                    // the current user's edit rights.
                    if (CanEditTemplate(template.template_id))
                    {
                        // Stored event data blocks deletion even when deleteGisTriggerActions is
                        // true.
                        if (template.event_data_store.Any())
                        {
                            result = "Event template has event data and can't be deleted. Download or delete event data associated with the template and try again.";
                        }
                        else if (!deleteGisTriggerActions && template.event_action.Any())
                        {
                            // Reached only when the caller has not asked for trigger actions to be
                            // removed.
                            result = "Event is triggered by a GIS Trigger. Can't delete until the associated GIS Trigger Event Action is deleted.";
                        }
                        else if (!deleteGisTriggerActions && template.custom_message_action.Any())
                        {
                            // The same rule applies to custom message actions.
                            result = "Custom message is triggered by a GIS Trigger. Can't delete until the associated GIS Trigger Custom Message Action is deleted.";
                        }
                        else
                        {
                            try
                            {
                                // The name is copied before any removal starts. From here on,
                                // every change is staged and saved by the single SaveChanges call
                                // below.
                                string name = template.template_name;
                                // cleanup template file usages before attempting to delete the template
                                foreach (CALLAREL.LORRAZO.DAL.callarel_file callarelFile in template.callarel_file.ToArray())
                                {
                                    // The template's file usages are removed through the file
                                    // repository on the same context. ToArray takes a snapshot so
                                    // the collection can change while looping.
                                    _FileRepository.DeleteTemplateFile(callarelFile.callarel_file_id, template.template_id, context);

                                }
                                // Clears the in-memory link collection after the file usages are
                                // handled.
                                template.callarel_file.Clear();

                                // Now delete any GIS Trigger actions (and GIS Trigger definitions that are empty)
                                HashSet<Guid> affectedGisTriggerDefs = new HashSet<Guid>();
                                // Each event action is removed, and so is every trigger-definition
                                // link that points at its trigger action ID. The definition IDs
                                // are collected so definitions left empty can be found later.
                                foreach (var eventAction in template.event_action.ToArray())
                                {
                                    context.Set<event_action>().Remove(eventAction);
                                    // In order to remove empty GIS Trigger def's, we need the def's ID's.
                                    foreach (var triggerAction in context.gis_trigger_def_action.Where(a => a.trigger_action_id == eventAction.trigger_action_id))
                                    {
                                        affectedGisTriggerDefs.Add(triggerAction.gis_trigger_def_id);
                                        context.Set<gis_trigger_def_action>().Remove(triggerAction);
                                    }
                                }
                                // Custom message actions are handled the same way as event
                                // actions.
                                foreach (var customMsgAction in template.custom_message_action.ToArray())
                                {
                                    context.Set<custom_message_action>().Remove(customMsgAction);
                                    // In order to remove empty GIS Trigger def's, we need the def's ID's.
                                    foreach (var triggerAction in context.gis_trigger_def_action.Where(a => a.trigger_action_id == customMsgAction.trigger_action_id))
                                    {
                                        affectedGisTriggerDefs.Add(triggerAction.gis_trigger_def_id);
                                        context.Set<gis_trigger_def_action>().Remove(triggerAction);
                                    }
                                }
                                // Look to see if any def's are empty now; if so, remove them too.
                                foreach (var tdid in affectedGisTriggerDefs)
                                {
                                    // A definition is removed only when every action link it still
                                    // has in the database is already marked Deleted in this
                                    // context. Nothing has been saved yet, so the query still
                                    // returns the links removed above, as tracked entities.
                                    bool removeParentDef = true;
                                    foreach (var tda in context.gis_trigger_def_action.Where(tda => tda.gis_trigger_def_id == tdid))
                                    {
                                        // Any link not staged for deletion keeps the definition
                                        // alive.
                                        if (context.Entry<gis_trigger_def_action>(tda).State != EntityState.Deleted)
                                        {
                                            removeParentDef = false;
                                            break;
                                        }
                                    }
                                    // Find resolves the definition on this same context, so its
                                    // removal is part of the same save.
                                    if (removeParentDef) context.Set<gis_trigger_def>().Remove(context.gis_trigger_def.Find(tdid));
                                }

                                // The template itself is removed last, after its dependent rows
                                // have been staged.
                                context.Set<template>().Remove(template);

                                // One SaveChanges writes all the staged removals.
                                context.SaveChanges();

                                // An empty string means success.
                                result = string.Empty;
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Unable to delete template {0} ({1})", template != null ? template.template_name : "No entity", id);
                                // Database or repository failures come back as a message rather
                                // than an exception.
                                result = "Unable to delete: " + ex.Message;
                            }
                        }
                    }
                    else
                    {
                        _logger.Warn("user {1} does not have permission to delete template {0}", id, _currentUser.Identity.Name);
                        result = "You do not have permission to delete that template";
                    }
                }
                else
                {
                    _logger.Warn("Trying to delete a non-existant template id {0}", id);
                    result = "Unable to find template to delete";
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the template on one context and searches on that same context. An unknown ID gives
        /// an empty list through the private overload.
        /// </summary>
        public IEnumerable<Guid> FindTemplatesReferencing(Guid changedTemplateId)
        {
            using (callarelEntities context = new callarelEntities())
            {
                return FindTemplatesReferencing(context.Set<template>().Find(changedTemplateId), context);
            }
        }

        /// <summary>
        /// Accepts an entity from any context. Only its ID and ship are read, so a new context runs
        /// the search.
        /// </summary>
        public IEnumerable<Guid> FindTemplatesReferencing(template changedTemplate)
        {
            if (changedTemplate == null) return new Guid[] { };

            using (callarelEntities context = new callarelEntities())
            {
                return FindTemplatesReferencing(changedTemplate, context);
            }

        }

        /// <summary>
        /// Text search: returns the IDs of templates on the same ship whose XML contains the
        /// template's ID. The template's own ID is included if its own XML mentions it.
        /// </summary>
        private IEnumerable<Guid> FindTemplatesReferencing(template changedTemplate, callarelEntities context)
        {
            if (changedTemplate == null) return new Guid[] { };

            // The "D" format is 32 lowercase hex digits in 8-4-4-4-12 hyphenated groups, the form
            // the search expects to find in the XML.
            string idString = changedTemplate.template_id.ToString("D");

            // Contains is translated into a database substring match over template_xml, so this
            // scans the ship's templates without parsing any XML.
            IQueryable<Guid> query = context.template
                                            .Where(template => template.ship_id == changedTemplate.ship_id
                                                               && template.template_xml.Contains(idString))
                                            .Select(template => template.template_id);

            return query.ToList();
        }

        /// <summary>
        /// Gets the guids of the templates referencing the given text so that when a Config Model is Created, Modified, or Deleted the Templates can be Marked as "Needs Review"
        /// and referres to the ConfigurationRepository's _ckConfigChanged Method.
        /// </summary>
        /// <param name="text">Text to be evaluated for reference checks.</param>
        /// <returns>The Guids of Templates referencing the given Text.</returns>
        public IEnumerable<Guid> FindTemplatesReferencingText(string text)
        {
            // Null or whitespace text returns an empty list without querying. Matching is scoped
            // to the current ship.
            if (string.IsNullOrWhiteSpace(text)) return new Guid[] { };

            using (callarelEntities context = new callarelEntities())
            {
                // The ship ID is read before the query because the query needs it as a plain
                // value.
                int shipID = _appSettings.GetCurrentShipID();
                IQueryable<Guid> query = context.template
                                                .Where(template => template.ship_id == shipID
                                                                   && template.template_xml.Contains(text))
                                                .Select(template => template.template_id);

                return query.ToList();
            }
        }


        /// <summary>
        /// Gets all file info for a template.
        /// </summary>
        /// <param name="templateId">The ID of the template to retrieve files info for.</param>
        /// <param name="includeFileData">Whether data should be included or the file info only.</param>
        /// <param name="includeThumbnailData">Whether file thumbnail data should be included if present</param>
        /// <returns>The list of information and data (if requested) about all the files attached to the template</returns>
        public IEnumerable<CallarelFileModel> GetFilesForTemplate(Guid templateId, bool includeFileData = false, bool includeThumbnailData = false)
        {
            // Delegates to the template file repository that _FileRepository creates on first use.
            return _FileRepository.GetFilesForTemplate(templateId, includeFileData, includeThumbnailData);
        }

        /// <summary>
        /// Gets the file info and possibly data for a specific file usage in a template
        /// </summary>
        /// <param name="fileId">The ID of the file to get info about</param>
        /// <param name="templateId">The template that is using the file</param>
        /// <param name="includeFileData">Whether data should be included or info only</param>
        /// <param name="includeThumbnailData">Whether file thumbnail data should be included if present</param>
        /// <returns>File info and data (if requested) for the specified file usage</returns>
        public CallarelFileModel GetFileForTemplate(Guid fileId, Guid templateId, bool includeFileData = false, bool includeThumbnailData = false)
        {
            // Delegates to the template file repository for one file used by one template.
            return _FileRepository.GetFileForTemplate(fileId, templateId, includeFileData, includeThumbnailData);
        }

        /// <summary>
        /// Gets only the data for a specific file Guid
        /// </summary>
        /// <param name="fileId">The ID of the file to get data for.</param>
        /// <returns>The data portion of the file retrieved.</returns>
        public byte[] GetFileData(Guid fileId)
        {
            // Delegates to the template file repository, which looks up the file by ID alone.
            return _FileRepository.GetFileData(fileId);
        }

        /// <summary>
        /// Converts a CFEViewModel file type to not need a Web Reference.
        /// </summary>
        /// <param name="vm">The file view model to be converted.</param>
        public CallarelFileModel ToCallarelFileModel(CallarelFileViewModel vm, byte[] data)
        {
            // Keeps the view model's file ID unless it is Guid.Empty, in which case a new one is
            // made. Size and SHA-1 hash come from data, so data must not be null.
            CallarelFileModel model = new CallarelFileModel()
                                        {
                                            FileName = vm.FileName,
                                            FileData = data,
                                            CallarelFileID = vm.CallarelFileID == Guid.Empty ? Guid.NewGuid() : vm.CallarelFileID,
                                            FileSize = data.Length,
                                            FileStore = vm.FileStore,
                                            Sha1Hash = ReferenceModel.GetSha1Hash(data)
                                        };
            return model;
        }

        /// <summary>
        /// Copies the upload into a buffer of ContentLength bytes, then uses the byte-array
        /// overload. The new model therefore always gets a fresh ID and the Configuration store.
        /// </summary>
        public CallarelFileModel ToCallarelFileModel(System.Web.HttpPostedFileBase fileData)
        {
            byte[] lFileData = new byte[fileData.ContentLength];
            fileData.InputStream.Read(lFileData, 0, lFileData.Length);
            return ToCallarelFileModel(lFileData, fileData.FileName, fileData.ContentType);
        }


        /// <summary>
        /// Constructs a CallarelFileModel
        /// </summary>
        /// <param name="data">The file content.</param>
        public CallarelFileModel ToCallarelFileModel(byte[] data, string fileName, string contentType)
        {
            // A new ID is always assigned, and size and hash are computed from the bytes.
            CallarelFileModel fileModel = new CallarelFileModel()
            {
                CallarelFileID = Guid.NewGuid(),
                FileData = data,
                FileName = fileName,
                FileSize = data.Length,
                Sha1Hash = ReferenceModel.GetSha1Hash(data),
                FileStore = CallarelFileStore.Configuration    //Create a traditional template file
            };

            return fileModel;
        }

        /// <summary>
        /// A null file gives an empty view model instead of null. OwnerIsConfigModel is always
        /// false here.
        /// </summary>
        public CallarelFileViewModel ToCallarelFileViewModel(CallarelFileModel file)
        {
            // Copies the identifying and store fields. The file bytes are not carried into the
            // view model.
            if (file != null)
            {
                return new CallarelFileViewModel()
                {
                    FileName = file.FileName,
                    FileSize = file.FileSize,
                    FileStore = file.FileStore,
                    OwnerIsConfigModel = false,
                    CallarelFileID = file.CallarelFileID,
                    Sha1Hash = file.Sha1Hash
                };
            }
            else return new CallarelFileViewModel();
        }

        /// <summary>
        /// Once a Publish occurs, calls this method to set all templates referencing changed config models as "Needs Review."
        /// </summary>
        /// <param name="delta">This is the configurationDelta model created by devices edited by the ConfigurationRepository.</param>
        public void UpdateTemplatesOnPublish(ConfigurationDeltaModel delta)
        {
            // After a publish, every template whose XML contains a deleted config model's ID is
            // flagged for review and reported to TemplateHub as invalidated.
            foreach (Guid id in delta.DeletedConfigModels)
            {
                foreach (Guid templateId in FindTemplatesReferencingText(id.ToString("D")))
                {
                    this.MarkAsNeedsReview(templateId);
                    TemplateHub.OnTemplateInvalidated(templateId);
                }
            }

            // Modifications without an acquisition-breaking change flag the referencing templates
            // and report them as updated, not invalidated.
            foreach (KeyValuePair<Guid, ModifiedConfigModel> pair in delta.ModifiedConfigModels.Where(x => x.Value.HasAcqBreakingChange == false))
            {
                foreach (Guid templateId in FindTemplatesReferencingText(pair.Key.ToString("D")))
                {
                    this.MarkAsNeedsReview(templateId);
                    TemplateHub.OnTemplateUpdated(templateId);
                }
            }

            // Modifications with an acquisition-breaking change are handled like deletions. A
            // template referencing several changed models is flagged and notified once for each of
            // them.
            foreach (KeyValuePair<Guid, ModifiedConfigModel> pair in delta.ModifiedConfigModels.Where(x => x.Value.HasAcqBreakingChange))
            {
                foreach (Guid templateId in FindTemplatesReferencingText(pair.Key.ToString("D")))
                {
                    this.MarkAsNeedsReview(templateId);
                    TemplateHub.OnTemplateInvalidated(templateId);
                }
            }
        }

        #endregion

        #region Privates

        /// <summary>
        /// Wraps the IsAdmin check. A null principal counts as not admin.
        /// </summary>
        private bool isUserAdmin()
        {
            return _currentUser != null ? _currentUser.IsAdmin() : false;
        }

        /// <summary>
        /// Builds the HTML confirmation dialog shown before deleting a template, or null when
        /// nothing needs confirming. Event data gives a dialog that disables deletion. Trigger
        /// actions give a dialog that warns they will be deleted too.
        /// </summary>
        private DeleteTemplateDialogViewModel getDeletionDialog(template template, callarelEntities context)
        {
            const string template_start = "Widget named <strong>\"";
            const string template_end = "\"</strong>";
            const string eventDataExists = template_start + "{0}" + template_end + " has event data associated with it.<br>The event data must be deleted before the widget can be deleted.<br>To keep from losing the event data it can be downloaded before deleting it.";
            const string template_in_use_1 = template_start + "{0}" + template_end + " is used in actions triggered by GIS Trigger";
            const string template_in_use_2 = " <strong>\"{0}\"</strong>.<br><br>";
            const string template_in_use_1plural = "s<ul>";
            const string template_in_use_2plural = "<li><strong>{0}</strong></li>";
            const string template_in_use_3plural = "</ul>";
            const string template_in_use_4 = "If you continue, all trigger actions referencing <strong>\"{0}\"</strong> will be deleted also.";

            DeleteTemplateDialogViewModel deleteTemplateDialog;
            // The template name and trigger names are HTML-encoded before they are inserted, since
            // the rest of the message is literal HTML markup.
            string encodedTemplateName = HttpUtility.HtmlEncode(template.template_name);

            // Checked first, matching DeleteById, where event data also blocks deletion.
            if (context.event_data_store.Any(d => d.template_id == template.template_id))
            {
                deleteTemplateDialog = new DeleteTemplateDialogViewModel()
                {
                    MessageHtml = string.Format(eventDataExists, encodedTemplateName),
                    DisableDelete = true
                };
            }
            else
            {
                // A set, so a trigger definition reached through several actions is listed once.
                HashSet<string> gisTriggersUsingTemplate = new HashSet<string>();
                // Find the trigger def's of user template's actions.
                Guid[] actionIds = new Guid[] { }.Union(context.event_action.Where(a => a.template_id == template.template_id).Select(a => a.trigger_action_id))
                                                 .Union(context.custom_message_action.Where(a => a.template_id == template.template_id).Select(a => a.trigger_action_id))
                                                 .ToArray();
                // Action IDs from event and custom message actions are merged by Union, which
                // drops duplicates. Each is looked up in the definition-action links, with the
                // definition included so its trigger name can be read.
                foreach (Guid actionId in actionIds)
                {
                    // Runs one query per action ID inside the open context passed in by the
                    // caller.
                    foreach (gis_trigger_def_action act in context.gis_trigger_def_action.Where(tda => tda.trigger_action_id == actionId).Include(tda => tda.gis_trigger_def))
                    {
                        gisTriggersUsingTemplate.Add(act.gis_trigger_def.trigger_name);
                    }
                }

                string html;
                // No trigger uses the template, so no dialog is needed.
                if (gisTriggersUsingTemplate.Count == 0)
                {
                    deleteTemplateDialog = null;
                }
                else
                {
                    // Begins the message with the encoded template name. The ending depends on how
                    // many triggers were found.
                    html = string.Format(template_in_use_1, encodedTemplateName);
                    // For one trigger "A", the message reads "...used in actions triggered by GIS
                    // Trigger <strong>"A"</strong>.<br><br>" followed by the warning.
                    if (gisTriggersUsingTemplate.Count == 1)
                    {
                        html += string.Format(template_in_use_2, HttpUtility.HtmlEncode(gisTriggersUsingTemplate.ElementAt(0)));
                    }
                    else
                    {
                        // The "s" makes "GIS Trigger" plural before the list opens. For example,
                        // triggers A and B give "GIS
                        // Triggers<ul><li><strong>A</strong></li><li><strong>B</strong></li></ul>"
                        // followed by the warning.
                        html += template_in_use_1plural;
                        foreach (var trigName in gisTriggersUsingTemplate.ToArray())
                        {
                            html += string.Format(template_in_use_2plural, HttpUtility.HtmlEncode(trigName));
                        }
                        html += template_in_use_3plural;
                    }
                    // Every dialog with triggers ends by warning that the trigger actions will be
                    // deleted, and deletion stays enabled.
                    html += string.Format(template_in_use_4, encodedTemplateName);
                    deleteTemplateDialog = new DeleteTemplateDialogViewModel()
                    {
                        MessageHtml = html,
                        DisableDelete = false
                    };
                }
            }
            return deleteTemplateDialog;
        }

        #endregion

        #region Validation Schema

        /// <summary>
        /// Shared by all instances. CreateEditableTemplateModel validates template XML only while
        /// this holds a schema set.
        /// </summary>
        private static XmlSchemaSet schemata = null;

        #endregion
    }
}
