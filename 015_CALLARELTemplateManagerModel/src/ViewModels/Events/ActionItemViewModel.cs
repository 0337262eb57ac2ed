/*
 * Models one automation action sequence inside an event template: an ordered list of actions plus
 * an execution mode, each action optionally pointing at target items by ID. The constructors fill
 * Actions and Mode from defaults, from XML through LoadXml, or from JSON. ToXML writes the same
 * data back as an ActionSequence element whose attributes LoadXml reads. Validate checks the
 * sequence on its own and ValidateEventItem checks it against the other items of the containing
 * template, both appending to the shared _errors list. Nested types hold each action, its targets,
 * its audio clip and the mode names.
 */
using CALLAREL.Common.Enums;
using CALLAREL.Extensions;
using CALLAREL.TemplateManagerModel.Validation;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.Validation;
using System.Runtime.CompilerServices;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class ActionItemViewModel : ElementItemBaseViewModel
    {
        public override string FontAwesomeIcon { get { return ""; } }

        /// <summary>
        /// Holds an ExecutionMode name as text. The JSON and XML loaders copy it without checking
        /// it against the enum, and Validate only rejects a blank value; ToXML needs it to be
        /// non-null because an XAttribute cannot take a null value.
        /// </summary>
        [Display(Name ="Execution Mode")]
        public string Mode { get; set; }
        /// <summary>
        /// Every constructor leaves this list non-null, which Validate and ToXML depend on when
        /// they enumerate it.
        /// </summary>
        public List<ActionVM> Actions { get; set; }

        /// <summary>
        /// Starts an empty sequence in Single mode, so a new item passes the mode check but fails
        /// the no-actions check until an action is added.
        /// </summary>
        public ActionItemViewModel() : base()
        {
            UIAttributes = new UIInfo() { IsCustomizable = false };
            ShowLabelPosition = false;
            Actions = new List<ActionVM>();
            Mode = ActionItemViewModel.ExecutionMode.Single.ToString();            
        }

        /// <summary>
        /// The base constructor runs first; LoadXml then replaces Actions and Mode from the same
        /// element.
        /// </summary>
        public ActionItemViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
            LoadXml(xmlToLoad);
            UIAttributes = new UIInfo() { IsCustomizable = false };
            ShowLabelPosition = false;
        }

        public ActionItemViewModel(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
        {
            UIAttributes = new UIInfo() { IsCustomizable = false };
            ShowLabelPosition = false;

            // Requires an "Actions" array, and each entry needs ID, ExecutionOrder, TypeOfAction
            // and TargetIDs; Clip, Delay, IncrementBy, WebHookURL and ReplacementValue fall back
            // to empty or zero. Delay is rebuilt from Days, Hours, Minutes and Seconds only, so
            // {0,0,1,30} gives 90 seconds and any fraction of a second is lost. TypeOfAction is an
            // integer cast, so undefined numbers are kept as is. Targets with a blank ID or
            // Guid.Empty are dropped. Unlike LoadXml, actions keep their JSON order.
            Actions = (from curOption in jsonToLoad["Actions"]
                       select new ActionItemViewModel.ActionVM
                       {
                           // A blank ID becomes Guid.Empty; any other text that is not a GUID
                           // makes Guid.Parse throw a FormatException.
                           ID = string.IsNullOrWhiteSpace(curOption["ID"].Value<string>()) ? Guid.Empty : Guid.Parse(curOption["ID"].Value<string>()),
                           Clip = new AudioClip { FileName = curOption["Clip"] == null ? "" : curOption["Clip"]["FileName"].Value<string>() },
                           Delay = curOption["Delay"] == null ? TimeSpan.FromTicks(0): new TimeSpan(curOption["Delay"]["Days"].Value<int>(), curOption["Delay"]["Hours"].Value<int>(), curOption["Delay"]["Minutes"].Value<int>(), curOption["Delay"]["Seconds"].Value<int>()),
                           ExecutionOrder = curOption["ExecutionOrder"].Value<int>(),
                           IncrementBy = curOption["IncrementBy"] == null ? 0 : curOption["IncrementBy"].Value<double>(),
                           WebHookURL = curOption["WebHookURL"] == null ? "" : curOption["WebHookURL"].Value<string>(),
                           ReplacementValue = curOption["ReplacementValue"] == null ? "" : curOption["ReplacementValue"].Value<string>(),
                           TypeOfAction = (ActionVM.AutomationActionType)curOption["TypeOfAction"].Value<int>(),
                           TargetIDs = (from curTarget in curOption["TargetIDs"]
                                        where curTarget != null && (!string.IsNullOrWhiteSpace(curTarget["ID"].Value<string>()) && Guid.Parse(curTarget["ID"].Value<string>()) != Guid.Empty)
                                        select new ActionItemViewModel.ActionTargetViewModel
                                        {
                                            // The where clause above has already parsed this ID
                                            // successfully, so this second parse gives the same
                                            // non-empty GUID.
                                            ID = Guid.Parse(curTarget["ID"].Value<string>()),
                                            IsStart = curTarget["IsStart"].Value<bool>()
                                        }).ToList()
                       }).ToList();

            // A missing "Mode" key falls back to the name "Single", the same default that LoadXml
            // and the parameterless constructor use.
            var ModeToken = jsonToLoad["Mode"];
            if (ModeToken != null)
                Mode = ModeToken.Value<string>();
            else
                Mode = Enum.GetName(typeof(ExecutionMode), ExecutionMode.Single);


            _logger.Trace($"Done loading Action from JSON");
        }

        /// <summary>
        /// Rebuilds Actions from scratch, so calling it again discards any actions already present
        /// rather than merging. The id, time-delay-ticks, execution-order, increment-by,
        /// replacement-value and target-type attributes are required, and a missing one throws a
        /// NullReferenceException. audio-clip-file and web-hook-url are optional and become null.
        /// </summary>
        public void LoadXml(XElement xmlToLoad)
        {
            Actions = new List<ActionItemViewModel.ActionVM>();
            _logger.Trace($"Loading list of Actions elements");
            // Descendants matches Action elements at any depth. They are sorted by execution order
            // as an integer and then by the target-type text, so orders 2, 1, 1 with types Output
            // and Audio at order 1 load as Audio(1), Output(1), then the order-2 action.
            foreach (var curMedEl in xmlToLoad.Descendants("Action").OrderBy(mi => int.Parse(mi.Attribute("execution-order").Value)).ThenBy(mi=>mi.Attribute("target-type").Value))
            {
                _logger.Trace($"Adding action - {curMedEl.Value}");
                
                // increment-by is parsed with the invariant culture, matching the
                // culture-independent text XAttribute writes. target-type is read back by enum
                // name, and Target elements are searched anywhere inside this Action.
                Actions.Add(new ActionItemViewModel.ActionVM
                {
                    ID = string.IsNullOrWhiteSpace(curMedEl.Attribute("id").Value) ? Guid.Empty : Guid.Parse((curMedEl.Attribute("id").Value)),
                    Clip = new AudioClip { FileName = curMedEl.Attribute("audio-clip-file")?.Value},
                    Delay = TimeSpan.FromTicks(Convert.ToInt64(curMedEl.Attribute("time-delay-ticks").Value)),
                    ExecutionOrder = int.Parse(curMedEl.Attribute("execution-order").Value),
                    IncrementBy = double.Parse(curMedEl.Attribute("increment-by").Value, CultureInfo.InvariantCulture),
                    WebHookURL = curMedEl.Attribute("web-hook-url")?.Value,
                    ReplacementValue = curMedEl.Attribute("replacement-value").Value,
                    TypeOfAction = (ActionItemViewModel.ActionVM.AutomationActionType)Enum.Parse(typeof(ActionItemViewModel.ActionVM.AutomationActionType), curMedEl.Attribute("target-type").Value),
                    TargetIDs = curMedEl.Descendants("Target").Select(curTarget => new ActionItemViewModel.ActionTargetViewModel
                    {
                        ID = Guid.Parse(curTarget.Attribute("id").Value),
                        IsStart = bool.Parse(curTarget.Attribute("is-start").Value)
                    }).ToList()
                });
            }

            // Read from the element passed in, which ToXML writes as the ActionSequence root.
            var ModeAtt = xmlToLoad.Attribute("mode");
            if (ModeAtt != null)
                Mode = ModeAtt.Value;
            else
                Mode = Enum.GetName(typeof(ExecutionMode), ExecutionMode.Single);

            _logger.Trace($"Done loading Action from XML");
        }

        /// <summary>
        /// Writes every attribute LoadXml requires and turns null strings into "", so the output
        /// can be reloaded without missing-attribute failures. Delay is stored as raw ticks, which
        /// keeps full precision unlike the JSON path. Action order is the list's current order;
        /// LoadXml re-sorts it on the next load.
        /// </summary>
        protected override XElement ToXML()
        {
            _logger.Trace($"Serializing Action {ID.ToString ()} to XML");

            // Each Action wraps its Target elements in a Targets element. is-start is written as
            // "True" or "False", which bool.Parse in LoadXml accepts.
            var retVal = new XElement("ActionSequence",
                                        genBaseAttributes(),
                                        new XAttribute("mode", Mode),
                                        (from curOption in Actions
                                        select new XElement("Action",
                                                                new XAttribute("id", curOption.ID.ToString()),
                                                                new XAttribute("execution-order", curOption.ExecutionOrder),
                                                                new XAttribute("increment-by", curOption.IncrementBy),
                                                                new XAttribute("web-hook-url", curOption.WebHookURL ?? ""),
                                                                new XAttribute("replacement-value", curOption.ReplacementValue ?? ""),
                                                                new XAttribute("time-delay-ticks", curOption.Delay.Ticks),
                                                                new XAttribute("target-type", curOption.TypeOfAction.ToString()),
                                                                new XAttribute("audio-clip-file", curOption.Clip?.FileName ?? ""),
                                                                new XElement("Targets",
                                                                                (from curTarget in curOption.TargetIDs
                                                                                select new XElement("Target",
                                                                                                        new XAttribute("id", curTarget.ID.ToString()),
                                                                                                        new XAttribute("is-start", curTarget.IsStart.ToString()))).ToList()))).ToList());
            _logger.Trace($"Done serializing Action {ID.ToString()}");
            return retVal;
        }

        /// <summary>
        /// Each check runs independently and may add several entries to _errors. The result comes
        /// from base.Validate, not directly from _errors.
        /// </summary>
        public override List<EventTemplateValidationError> Validate()
        {
            if (string.IsNullOrWhiteSpace(Mode))
            {
                _errors.Add(new EventTemplateValidationError(this, "Mode", ErrorLevel.Error)
                {
                    ErrorMessage = $"{DisplayNameForValidation} has no execution mode specified.",
                    Resolutions = new[] {"Pick an execution mode you'd like to use for this action sequence" }
                });
            }

            // An empty sequence is an error because starting it would do nothing.
            if (Actions.Count() == 0)
            {
                _errors.Add(new EventTemplateValidationError(this, "Actions", ErrorLevel.Error)
                {
                    ErrorMessage = $"{DisplayNameForValidation} has no actions.",
                    Resolutions = new[] { "Add at least 1 action which would occur when this sequence is started" }
                });
            }
                

            // TimeDelay, Audio, StopEvent and ExecuteWebhook need no targets. Every other type,
            // including ones added to the enum later, is flagged when its TargetIDs list is null
            // or empty.
            var invalidTargets = Actions.Where(curAction => curAction.TypeOfAction != ActionItemViewModel.ActionVM.AutomationActionType.TimeDelay && 
                                                                curAction.TypeOfAction != ActionItemViewModel.ActionVM.AutomationActionType.Audio &&
                                                                curAction.TypeOfAction != ActionItemViewModel.ActionVM.AutomationActionType.StopEvent 
                                                                && curAction.TypeOfAction != ActionItemViewModel.ActionVM.AutomationActionType.ExecuteWebhook 
                                                                && (curAction.TargetIDs == null || curAction.TargetIDs.Count() == 0 ));
            foreach (ActionVM curAction in invalidTargets.ToList())
            {
                _errors.Add(new EventTemplateValidationError(this, "Actions", ErrorLevel.Error)
                {
                    ErrorMessage = $"{DisplayNameForValidation} has an empty action item of type '{curAction.TypeOfAction_AsString}'.",
                    Resolutions = new[] { "Add appropriate target(s) for this action item to work with", "Remove this action item from the sequence" }
                });
            }

            // Only ExecuteWebhook actions are checked, and each one with a bad URL adds its own
            // error.
            var invalidWebHook = Actions.Where(curAction => curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.ExecuteWebhook);
            foreach (ActionVM curAction in invalidWebHook.ToList())
            {
                bool isWellFormedUriString = Uri.TryCreate(curAction.WebHookURL, UriKind.Absolute, out Uri uriResult)
                    && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

                if (!isWellFormedUriString)
                {
                    _errors.Add(new EventTemplateValidationError(this, "Actions", ErrorLevel.Error)
                    {
                        ErrorMessage = $"{DisplayNameForValidation} has an invalid URL for a WebHook Action.",
                        Resolutions = new[] { "Add well formed HTTP/HTTPS URL for this action item to work with", "Remove this action item from the sequence" }
                    });
                }
            }



            // A zero-length TimeDelay only adds a warning, because it is harmless but pointless;
            // actions of other types may carry a zero Delay.
            var invalidTimeDelay = Actions.Where(curAction => curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.TimeDelay && curAction.Delay.Ticks == 0);
            foreach (ActionVM curAction in invalidTimeDelay.ToList())
            {
                _errors.Add(new EventTemplateValidationError(this, "Actions", ErrorLevel.Warn)
                {
                    ErrorMessage = $"{DisplayNameForValidation} has a time delay action item with a duration of 0.",
                    Resolutions = new[] { "Increase the time delay to something larger than 0", "Remove this action item from the sequence" }
                });
            }

            return base.Validate();
        }

        /// <summary>
        /// Runs the base checks first, then checks references against the containing template and
        /// returns the same _errors list. It requires the template to have Outputs, ManualTriggers
        /// and AutoTriggers categories, since First throws if one is missing.
        /// </summary>
        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            base.ValidateEventItem(container);

            // IsStop is simply !IsStart, so every Output target not marked as start counts as
            // stopping that output.
            var sequencesWhichStopOutputs = Actions.Where(curAction => curAction.TypeOfAction == ActionVM.AutomationActionType.Output)
                                                   .SelectMany(ca => ca.TargetIDs)
                                                   .Where(co => co.IsStop);

            var allOutputs = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Outputs).Items.Cast<OutputItemViewModel>().ToList();

            foreach (ActionTargetViewModel curOutput in sequencesWhichStopOutputs)
            {
                // Each stopped output ID must exist among the template's outputs; otherwise First
                // throws instead of reporting a validation error.
                var target = allOutputs.First(co => co.ID == curOutput.ID);
                if (target.IsSnapshot)
                {
                    _errors.Add(new EventTemplateValidationError(this, null, ErrorLevel.Error)
                    {
                        ErrorMessage = $"{DisplayNameForValidation} stops output '{target.Name}' however this output is set to snapshot mode.",
                        Resolutions = new[] { "Change output to be continuous", "Change action to 'Update' output" },
                        FriendlyName = "Ouptut"
                    });
                }
            }

            // Looks for any manual trigger whose TriggeredActions refers to this item's ID. Auto
            // triggers are checked only when no manual trigger is found.
            var manualTriggersWhichLaunch = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.ManualTriggers).Items.Cast<ManualTriggerItemViewModel>().Where (curMT => curMT.TriggeredActions.Any(curTA=>curTA.Item == this.ID));

            if (manualTriggersWhichLaunch.Count() == 0)
            {
                var autoTriggersWhichLaunch = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.AutoTriggers).Items.Cast<AutoTriggerItemViewModel>().Where(curAT => curAT.TriggeredActions.Any(curTA => curTA.Item == this.ID));

                // The warning is added only when neither kind of trigger launches this sequence.
                if (autoTriggersWhichLaunch.Count() == 0)
                {
                    _errors.Add(new EventTemplateValidationError(this, null, ErrorLevel.Warn)
                    {
                        ErrorMessage = $"{DisplayNameForValidation} is not launched by any manual or auto trigger.",
                        Resolutions = new[] { "Check the box to start this action sequence by either a manual or auto trigger" },
                        FriendlyName = "Sequence"
                    });
                }
            }

            return _errors;
        }

        /// <summary>
        /// One step of the sequence. TypeOfAction decides which of the optional fields (Delay,
        /// IncrementBy, WebHookURL, ReplacementValue, Clip, TargetIDs) the validation rules look
        /// at.
        /// </summary>
        public class ActionVM
        {
            public Guid ID { get; set; }
            public int ExecutionOrder { get; set; }
            public TimeSpan Delay { get; set; }

            public AutomationActionType TypeOfAction { get; set; }
            /// <summary>
            /// Lets the action type be bound and displayed by name. The setter uses Enum.Parse, so
            /// an unknown name throws an ArgumentException.
            /// </summary>
            [Display(Name = "Type Of Action")]
            public string TypeOfAction_AsString
            {
                get { return TypeOfAction.ToString(); }
                set { TypeOfAction = (AutomationActionType)Enum.Parse(typeof(AutomationActionType), value); }
            }

            /// <summary>
            /// The numbers are grouped with gaps between ranges. JSON carries these numbers, while
            /// XML carries the member names.
            /// </summary>
            public enum AutomationActionType
            {
                TimeDelay = 0,

                UpdateMetaItem = 5,
                IncrementNumericMetaItem = 6,
                ChangeManualMetaItem = 7,


                //ManualTriggers
                ClickManualTrigger = 10,
                RenameManualTrigger = 11,
                EnableManualTrigger = 12,
                DisableManualTrigger = 13,
                ShowManualTrigger = 14,
                HideManualTrigger = 15,

                //Misc
                Alarm = 20,
                Audio = 25,

                //Miscellaneous Items
                ProgressBar = 40,

                //Outputs
                Output = 60,

                StartTimer = 70,
                StopTimer = 71,
                ResetTimer = 72,

                //Event Control
                StopEvent = 100,
                ExecuteWebhook = 110

            }

            public string ReplacementValue { get; set; }

            public double IncrementBy { get; set; }
            public string WebHookURL { get; set; }

            public AudioClip Clip { get; set; }
            /// <summary>
            /// Holds target objects, not bare GUIDs; each target also marks whether it is a start
            /// or a stop.
            /// </summary>
            public List<ActionTargetViewModel> TargetIDs { get; set; }
        }

        public class ActionTargetViewModel
        {
            public Guid ID { get; set; }
            public bool IsStart { get; set; }
            /// <summary>
            /// Derived, so a target is always exactly one of start or stop.
            /// </summary>
            public bool IsStop
            {
                get
                {
                    return !this.IsStart;
                }
            }
        }

        public class AudioClip
        {
            public string FileName { get; set; }

            /// <summary>
            /// Returns a blank FileName unchanged. Otherwise the directory and extension are
            /// stripped before ExpandString is applied, so "sounds/alarm.wav" passes "alarm" on.
            /// </summary>
            public string ClipName
            {
                get { return string.IsNullOrWhiteSpace(FileName) ? FileName : Path.GetFileNameWithoutExtension(FileName).ExpandString(); }
            }
        }

        /// <summary>
        /// Stored in Mode by name, not by number, in both XML and JSON.
        /// </summary>
        public enum ExecutionMode
        {
            Single = 0,
            Multiple = 10,
            SingleQueued = 20
        }
    }
}
