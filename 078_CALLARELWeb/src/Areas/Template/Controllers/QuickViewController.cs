/*
 * An ASP.NET MVC controller that takes eight repositories through its constructor and keeps them
 * in read-only fields. It also holds a class-wide NLog logger, a constant authority name, and a
 * fixed list of two error levels. Every field is set once, either at type or instance creation or
 * in the constructor, and is never reassigned.
 */
using NLog;
using System.Web.Mvc;
using CALLAREL.Web.Filters;
using System.Collections.Generic;
using CALLAREL.TemplateRepositories;
using CALLAREL.TemplateManagerModel;
using CALLAREL.TemplateManagerModel.TemplateModels;
using Newtonsoft.Json;
using CALLAREL.SignalR;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.CFEModel.Models;
using CALLAREL.NetCdf.Models;
using CALLAREL.NetCdf.Models.Errors;
using CALLAREL.Web.Areas.Template.Models;
using CALLAREL.TemplateManagerModel.Model;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace CALLAREL.Web.Areas.Template.Controllers
{
    public class QuickViewController : Controller
    {
        /// <summary>
        /// Static, so one logger named after this class is shared by every controller instance.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string _AuthorityName = "Security.Admin";

        private readonly IEditableTemplateRepository _editableTemplates;
        private readonly IDeviceConfigurationRepository _configuration;
        private readonly IReferenceRepository _referenceRepository;
        private readonly CALLAREL.AppSettingsRepositories.IAppSettingsRepository _appSettingsRepository;
        private readonly IEventLoggerRepository _eventRepo;
        private readonly IPlatformConfigurationRepository _platformConfiguration;
        private readonly ISensorConfigurationRepository _sensorConfiguration;
        private readonly IDataSetRepository _dataSetConfiguration;

        /// <summary>
        /// Only Ok and Warn count as correctable, and in that order; any other ErrorLevel is absent
        /// from this list. It is exposed as IReadOnlyList, though it is backed by an array created
        /// anew for each controller instance.
        /// </summary>
        private readonly IReadOnlyList<ErrorLevel> _CorrectableErrorLevels = new ErrorLevel[] { ErrorLevel.Ok, ErrorLevel.Warn };

        /// <summary>
        /// Stores each dependency exactly as passed; nothing is checked, so a null argument is kept
        /// as null.
        /// </summary>
        public QuickViewController(
            IEditableTemplateRepository editableTemplateRepository,
            IDeviceConfigurationRepository deviceConfigurationRepository,
            IReferenceRepository referenceRepository,
            CALLAREL.AppSettingsRepositories.IAppSettingsRepository appSettingsRepository,
            IEventLoggerRepository eventRepo,
            IPlatformConfigurationRepository platformConfiguration,
            ISensorConfigurationRepository sensorConfiguration,
            IDataSetRepository dataSetConfiguration            
            )
        {
            _editableTemplates = editableTemplateRepository;
            _configuration = deviceConfigurationRepository;
            _referenceRepository = referenceRepository;
            _appSettingsRepository = appSettingsRepository;
            _eventRepo = eventRepo;
            _platformConfiguration = platformConfiguration;
            _sensorConfiguration = sensorConfiguration;
            _dataSetConfiguration = dataSetConfiguration;
        }

    }
}
