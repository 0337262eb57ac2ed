/*
 * Keeps a map-track template: a list of track lines, each tying a GPS message definition to
 * heading and depth data fields, with a colour, label and polling interval. The constructor builds
 * three index-aligned pick lists (GPS messages, their latitude fields and their longitude fields)
 * from the current device configuration. GetXml and LoadXml write and read the track lines as XML.
 * ToViewModel hands the lists to the editor and looks up each line's latitude and longitude fields
 * by the message's position. UpdateFromViewModel copies the edited lines back.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    internal class GeoTrackerTemplate : EditableTemplateModel
    {
        #region fields
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Constructors
        /// <summary>
        /// The base constructor runs first, so Configuration and Reference are already set when
        /// GetGPSItems reads them; the pick lists reflect the configuration at construction time.
        /// </summary>
        public GeoTrackerTemplate(template model, ReferenceModel reference, IDeviceConfigurationRepository configuration, ITemplateFileRepository file) : base(model, reference, configuration, file)
        {
            TracklineCollection = new List<GeoTrackLineItemViewModel>();
            GetGPSItems();
        }
        #endregion

        #region properties

        public List<GeoTrackLineItemViewModel> TracklineCollection { get; set; }

        /// <summary>
        /// GPSMessageDefs, DF_Latitudes and DF_Longitudes are filled together, so entry i of each
        /// belongs to the same message; GetDFByMsgDefIdid depends on that alignment.
        /// </summary>
        public IEnumerable<DisplayTemplateItem> GPSMessageDefs { get; set; }

        public IEnumerable<DisplayTemplateItem> DF_Latitudes { get; set; }

        public IEnumerable<DisplayTemplateItem> DF_Longitudes { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// Writes every track line as a Trackline element with id, color, label and pollingInternal
        /// attributes and GPS, Heading and Depth child ids. LatId and LonId are not written; they
        /// are looked up again from the GPS message id.
        /// </summary>
        public override XElement GetXml()
        {
            var innerDocument = new XDocument();
            innerDocument.Add(new XElement("GeoTrackerTemplate"));

            var geoElement = innerDocument.Element("GeoTrackerTemplate");

            // The number attribute records the count, e.g. "3" for three lines; LoadXml does not
            // read it and counts Trackline elements instead.
            geoElement.Add(new XElement("Tracklines",
                    new XAttribute("number", TracklineCollection.Count.ToString())));

            var linesElement = geoElement.Element("Tracklines");

            foreach (var item in TracklineCollection)
            {
                var line = new XElement("Trackline",
                        new XAttribute("id", item.TrackLineId), 
                        new XAttribute("color", item.LineColor),
                        new XAttribute("label", item.LineLabel),
                        new XAttribute("pollingInternal", item.PollingInterval.ToString()),
                        new XElement("GPS", new XAttribute("id", item.GPSMsgDefId.ToString())),
                        new XElement("Heading", new XAttribute("id", item.HeadingId.ToString())),
                        new XElement("Depth", new XAttribute("id", item.DepthId.ToString()))
                        );

                linesElement.Add(line);
            }         

            return innerDocument.Root;
        }

        /// <summary>
        /// Reads the shape GetXml writes, so element and attribute names must match on both sides.
        /// Every error is logged and none is thrown.
        /// </summary>
        public override void LoadXml(string xmlString)
        {
            try
            {
                var pollingInternal = String.Empty;

                var xml = XDocument.Parse(xmlString);
                var geoElement = xml.Element("GeoTrackerTemplate");
                
                if (geoElement != null)
                {
                    var linesElement = geoElement.Element("Tracklines");
                    var lines = linesElement.Elements("Trackline");

                    foreach (var line in lines)
                    {
                        // Each Trackline has its own try, so a line with a missing or malformed
                        // id, label, color or child is logged and skipped while the other lines
                        // still load.
                        try
                        {
                            var id = Guid.Parse(line.Attribute("id").Value);

                            var tracklineModel = new GeoTrackLineItemViewModel()
                            {
                                TrackLineId = id,
                                LineLabel = line.Attribute("label").Value,
                                LineColor = line.Attribute("color").Value,
                            };

                            // pollingInternal is optional; when it is absent the item keeps its
                            // initial PollingInterval, but a value that is not an integer drops
                            // the whole line.
                            pollingInternal = line.Attribute("pollingInternal")?.Value;
                            if (pollingInternal != null)
                            {
                                tracklineModel.PollingInterval = Int32.Parse(line.Attribute("pollingInternal").Value);
                            }

                            var childElement = line.Element("GPS");
                            tracklineModel.GPSMsgDefId = Guid.Parse(childElement.Attribute("id").Value);

                            childElement = line.Element("Heading");
                            tracklineModel.HeadingId = Guid.Parse(childElement.Attribute("id").Value);

                            childElement = line.Element("Depth");
                            tracklineModel.DepthId = Guid.Parse(childElement.Attribute("id").Value);

                            // Lines are appended to the existing collection, which is not cleared
                            // first.
                            TracklineCollection.Add(tracklineModel);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("GeoTrackerTemplate xml *Trackline* portion parsing has issue(s)  -- " + ex.Message);
                        }
                    }
                }
                else
                {
                    _logger.Error("GeoTrackerTemplate XML does not contain the first element 'GeoTrackerTemplate' : {0}. ", xmlString);
                }
            }
            catch (Exception ex)
            {
                // Reached when the string is not well-formed XML or something fails outside the
                // per-line try.
                _logger.Error("GeoTrackerTemplate: LoadXml causes error(s) -- {0}", ex.Message);
            }
        }

        /// <summary>
        /// Depth and heading choices are every data field whose category is named "Depth" or
        /// "Heading True". Latitude and longitude ids are derived per line: 6 selects from
        /// DF_Latitudes and 7 from DF_Longitudes, at the index of the line's GPS message.
        /// </summary>
        internal override EditableTemplateViewModel ToViewModel(Guid embedderId = default(Guid))
        {
            return new GeoTrackerViewModel()
            {             
                DF_Depths = GetRequiredDataFields("Depth"),
                DF_Headings = GetRequiredDataFields("Heading True"),
                GPSMessageDefs = GPSMessageDefs,
                DF_Latitudes = DF_Latitudes,
                DF_Longitudes = DF_Longitudes,               
                TemplateName = Name,
                TemplateDescription = Description,
                TemplateId = Id,
                TemplateKeywords = Keywords,

                TracklineCollection = TracklineCollection.Select(i => new GeoTrackLineItemViewModel()
                {
                    TrackLineId = i.TrackLineId,
                    GPSMsgDefId = i.GPSMsgDefId,
                    LatId = GetDFByMsgDefIdid(i.GPSMsgDefId, 6),
                    LonId = GetDFByMsgDefIdid(i.GPSMsgDefId, 7),
                    DepthId = i.DepthId,
                    HeadingId = i.HeadingId,
                    LineColor = i.LineColor,
                    PollingInterval = i.PollingInterval,
                    LineLabel = i.LineLabel,

                }).ToList()
            };
        }

        /// <summary>
        /// The view model must be a GeoTrackerViewModel; otherwise the mismatch is logged and an
        /// InvalidCastException is thrown before any state changes.
        /// </summary>
        public override void UpdateFromViewModel(EditableTemplateViewModel viewModelIn, List<CallarelFileModel> files)
        {
            if (viewModelIn is GeoTrackerViewModel) 
            {
                base.UpdateFromViewModel(viewModelIn, files);

                var vm = viewModelIn as GeoTrackerViewModel;
                // Replaces the whole collection with fresh items built from the edited lines; the
                // constructor takes no LatId or LonId, which ToViewModel derives again.
                TracklineCollection = vm.TracklineCollection.Select(i => new GeoTrackLineItemViewModel(i.TrackLineId, i.GPSMsgDefId, i.DepthId, i.HeadingId, i.PollingInterval, i.LineColor, i.LineLabel)).ToList();
            }           
            else
            {
                _logger.Error<string,Guid>("Called UpdateFromViewModel with type mismatch. Name: {0} Id {1} ", viewModelIn.TemplateName, viewModelIn.TemplateId);
                throw new InvalidCastException("Could not cast EditableTemplateViewModel to GeoTrackerViewModel in UpdateFromViewModel");
            }
        }

        /// <summary>
        /// Returns no items when no device configuration is loaded. Otherwise it picks data field
        /// definitions whose category name equals the argument exactly, skipping sensor-interface
        /// models, and returns a materialised list.
        /// </summary>
        private IEnumerable<DisplayTemplateItem> GetRequiredDataFields(string category)
        {
            IEnumerable<ConfigModel> datafieldDefinitionModels = Configuration.CurrentDeviceConfiguration == null ? Enumerable.Empty<ConfigModel>() : Configuration.CurrentDeviceConfiguration.ConfigModels.Values.Where(m => m is DataFieldDefinitionModel && ((m as DataFieldDefinitionModel).Category.SelectedRefModel).Name == category && m.ConfigModelType != ConcreteType.SensorInterface);

            return datafieldDefinitionModels.Select(df => new DisplayTemplateItem
            {
                ItemId = ((df as DataFieldDefinitionModel)).ID,
                ItemDisplayName = ((df as DataFieldDefinitionModel)).DisplayName,
                ItemType = (((df as DataFieldDefinitionModel)).Category).ToString(),
            }).Distinct().ToList();            
        }
        /// <summary>
        /// Finds every non-output message definition of every sensor interface that carries both a
        /// latitude and a longitude field, and records the message together with those two fields.
        /// </summary>
        private void GetGPSItems()
        {
            var sensorInterfaces = GetSensorInterfaceModels();
            var latCategory = Reference.DataFieldCategories.Where(curDFC => curDFC.Value.Name == "Latitude").Select(curDFC => curDFC.Key).AsEnumerable();
            var lonCategory = Reference.DataFieldCategories.Where(curDFC => curDFC.Value.Name == "Longitude").Select(curDFC => curDFC.Key).AsEnumerable();
            // Category keys are matched by reference-category name, so any category named
            // "Latitude" or "Longitude" counts.
            var gnssDFCategories = latCategory.Union(lonCategory);
            // A message shared by several sensor interfaces would appear once per interface, so
            // Distinct keeps one copy.
            var msgDefs = sensorInterfaces.SelectMany(curSI => curSI.MessageDefinitions, (curSI, curMsg) => new { curSI, curMsg })
                .Where(c => c.curMsg.ConfigModelType != ConcreteType.MessageDefinitionOutput)
                .Select(c => c.curMsg)
                .Distinct()
                .ToList();

            // Keeps messages with at least one latitude or longitude field; messages that have
            // only one of the two are dropped below.
            var gpsDataFieldVD = msgDefs.SelectMany(curMsg => curMsg.DataFieldDefinitions, (curMsg, curDF) => new { curMsg, curDF })
                .Where(c => gnssDFCategories.Any(latlonCatID => latlonCatID == c.curDF.Category.SelectedRefModel.ID))
                .Select(c => c.curMsg)
                .Distinct()
                .ToList();

            var list_msg = new List<DisplayTemplateItem>();
            var list_lat = new List<DisplayTemplateItem>();
            var list_lon = new List<DisplayTemplateItem>();

            gpsDataFieldVD.ForEach(curMsg =>
            {
                // When a message has several fields of the same category, the last one in its list
                // is used.
                var DF_Latitude = curMsg.DataFieldDefinitions.LastOrDefault(df => latCategory.Any(clc => clc == df.Category.SelectedRefModel.ID));
                var DF_Longitude = curMsg.DataFieldDefinitions.LastOrDefault(df => lonCategory.Any(clc => clc == df.Category.SelectedRefModel.ID));

                // All three lists grow together or not at all, which keeps them index-aligned.
                // E.g. message A with latitude and longitude and message B with latitude only
                // yield one entry each: A, A's latitude and A's longitude at index 0.
                if (DF_Latitude != null && DF_Longitude != null)
                {
                    if ((DF_Longitude.ID != Guid.Empty) && (DF_Latitude.ID != Guid.Empty))
                    {
                        list_msg.Add(new DisplayTemplateItem(((ConfigModel)curMsg).ID, "Message", ((ConfigModel)curMsg).Name));
                        list_lat.Add(new DisplayTemplateItem((((ConfigModel)DF_Latitude).ID), "Latitude", (((ConfigModel)DF_Latitude).Name), ((ConfigModel)curMsg).ID));
                        list_lon.Add(new DisplayTemplateItem((((ConfigModel)DF_Longitude).ID), "Longitude", (((ConfigModel)DF_Longitude).Name), ((ConfigModel)curMsg).ID));
                    }
                }
            });
            GPSMessageDefs = list_msg;
            DF_Latitudes = list_lat;
            DF_Longitudes = list_lon;
        }
        /// <summary>
        /// Gives nothing when no device configuration is loaded. The Where query is deferred, so
        /// the filtering itself runs when the caller enumerates the result.
        /// </summary>
        private IEnumerable<SensorInterfaceModel> GetSensorInterfaceModels()
        {
            return Configuration.CurrentDeviceConfiguration == null ? Enumerable.Empty<SensorInterfaceModel>() : Task.Run(() =>
            {
                return Configuration.CurrentDeviceConfiguration.ConfigModels.Values.Where(curCM => curCM is SensorInterfaceModel);
            }).Result.Cast<SensorInterfaceModel>();
        }
        /// <summary>
        /// Finds the message's position in GPSMessageDefs and reads the same position in
        /// DF_Latitudes (category 6) or DF_Longitudes (category 7). Any other category number
        /// leaves df_id at its default value.
        /// </summary>
        private Guid GetDFByMsgDefIdid(Guid msg_def_id, int category)
        {
            var msg = GPSMessageDefs.Where(m => m.ItemId == msg_def_id).FirstOrDefault();
            int index = GPSMessageDefs.ToList<DisplayTemplateItem>().IndexOf(msg);
            Guid df_id = new Guid();

            if (category == 6)
                df_id = DF_Latitudes.ElementAtOrDefault(index).ItemId;
            else if (category == 7)
                df_id = DF_Longitudes.ElementAtOrDefault(index).ItemId;
            return df_id;
        }
        #endregion
    }
}
