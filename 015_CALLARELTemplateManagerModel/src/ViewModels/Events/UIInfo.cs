/*
 * Holds an element's display styling (theme name, colors, font size and layout) and converts it to
 * and from XML and JSON. A theme and explicit colors exclude each other. ToXML writes "inherit"
 * for both colors when KendoTheme is non-blank, and JSON loading reads colors only when the theme
 * is blank. "inherit" in XML and null in memory stand for the same thing. Parse failures are
 * logged instead of thrown, so fields assigned before the failure keep their new values and the
 * rest keep defaults. The nested layout class supplies default geometry and the Layout child
 * element.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    public class UIInfo : CALLAREL.CFEModel.Interfaces.IXmlObject
    {
        /// <summary>
        /// Every constructor sets this true; item view models such as the image and label items
        /// turn it off afterwards.
        /// </summary>
        public bool IsCustomizable { get; set; }

        [Display(Name = "Background Color")]
        public string BackgroundColor_HEX { get; set; }

        [Display(Name = "Text Color")]
        public string ForegroundColor_HEX { get; set; }

        [Display(Name = "Font Size")]
        public double FontSize_em { get; set; }

        /// <summary>
        /// Formats with the current culture and appends "em", so a FontSize_em of 1.5 gives
        /// "1.5em", or "1,5em" under a comma-decimal culture.
        /// </summary>
        public string FontSize_Bindable
        {
            get 
            {
                return string.Format("{0}em", FontSize_em);
            }
        }

        /// <summary>
        /// When non-blank, ToXML writes "inherit" for both colors regardless of what they hold.
        /// </summary>
        [Display(Name = "Predefined Combos")]
        public string KendoTheme { get; set; }

        /// <summary>
        /// Every constructor assigns a default layout before loading, so this keeps default
        /// geometry when the source has no layout.
        /// </summary>
        public EventWidgetLayoutViewModel Layout { get; set; }


        //*************************************************************************
        /// <summary>
        /// Constructor
        /// </summary>
        //*************************************************************************
        public UIInfo()
        {
            IsCustomizable = true;
            Layout = new EventWidgetLayoutViewModel();
        }


        //*************************************************************************
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="xmlToLoad">XML to be loaded into the new instance.</param>
        //*************************************************************************
        public UIInfo(XElement xmlToLoad)
        {
            // Defaults come first so that a rejected or failed parse still leaves a usable
            // instance.
            IsCustomizable = true;
            Layout = new EventWidgetLayoutViewModel();
            LoadXml(xmlToLoad);
        }


        //*************************************************************************
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jsonToLoad">JSON to be loaded into the new instance.</param>
        //*************************************************************************
        public UIInfo(JToken jsonToLoad)
        {
            Layout = new EventWidgetLayoutViewModel();
            // Null means "inherit" and is written that way by ToXML.
            BackgroundColor_HEX = null;
            ForegroundColor_HEX = null;
            IsCustomizable = true;

            // A null token is logged and leaves the defaults in place.
            if (jsonToLoad == null)
            {
                LogManager.GetCurrentClassLogger().Error("Error parsing UIInfo from JSON!  Passed node is null.");
                return;
            }
            try
            {
                // A token with no children, such as an empty object, leaves the defaults
                // untouched.
                if (jsonToLoad.HasValues == true)
                {
                    KendoTheme = jsonToLoad["KendoTheme"].Value<string>();
                    if (string.IsNullOrWhiteSpace(KendoTheme) == true)
                    {
                        // Blank strings are stored as null, which ToXML turns back into "inherit".
                        BackgroundColor_HEX = string.IsNullOrWhiteSpace(jsonToLoad["BackgroundColor_HEX"].Value<string>()) == true
                        ? null : jsonToLoad["BackgroundColor_HEX"].Value<string>();
                        ForegroundColor_HEX = string.IsNullOrWhiteSpace(jsonToLoad["ForegroundColor_HEX"].Value<string>()) == true
                            ? null : jsonToLoad["ForegroundColor_HEX"].Value<string>();
                    }
                    FontSize_em = jsonToLoad["FontSize_em"].Value<double>();
                    // A missing "Layout" key hands null to the layout constructor, which logs it
                    // and keeps the default geometry.
                    Layout = new EventWidgetLayoutViewModel(jsonToLoad["Layout"]);
                }

            }
            catch (Exception xex)
            {
                // Whatever was assigned before the exception stays assigned; for example, a bad
                // FontSize_em leaves KendoTheme and the colors loaded but the layout at its
                // defaults.
                LogManager.GetCurrentClassLogger().Error(xex, "Error parsing EventTemplate UIInfo!  JSON:" + jsonToLoad.ToString());

            }
        }


        //*************************************************************************
        /// <summary>
        /// Gets the XML represenataion of this UIInfo
        /// </summary>
        /// <returns>The XML</returns>
        //*************************************************************************
        public XElement GetXml()
        {
            return ToXML();
        }


        //*************************************************************************
        /// <summary>
        /// Loads Event UIInfo values from the XML
        /// </summary>
        /// <param name="xmlToLoad">XML with the value to be loaded</param>
        //*************************************************************************
        public void LoadXml(XElement xmlToLoad)
        {
            // A null or wrongly named element is logged and leaves every field unchanged.
            if (xmlToLoad == null)
            {
                LogManager.GetCurrentClassLogger().Error("Error parsing UIInfo!  Passed node is null.");
                return;
            }
            if (xmlToLoad.Name.LocalName != "UIAttributes")
            {
                LogManager.GetCurrentClassLogger().Error("Error parsing EventTemplate UIInfo!  Passed node is not a UI attribute item: " + xmlToLoad.ToString());

                return;
            }
            try
            {
                // XElement.Attribute returns null for a missing attribute, so reading .Value
                // throws, and the catch below stops loading at that point.
                KendoTheme = xmlToLoad.Attribute("kendo-theme").Value;
                // Parsed with the current culture, the same culture FontSize_em.ToString() uses in
                // ToXML.
                FontSize_em = double.Parse(xmlToLoad.Attribute("font-size").Value);
                BackgroundColor_HEX = xmlToLoad.Attribute("background").Value == "inherit" 
                    ? null : xmlToLoad.Attribute("background").Value;
                ForegroundColor_HEX = xmlToLoad.Attribute("foreground").Value == "inherit" 
                    ? null : xmlToLoad.Attribute("foreground").Value;

                // A missing Layout child is passed as null, which the layout logs while keeping
                // its defaults.
                Layout = new EventWidgetLayoutViewModel(xmlToLoad.Element("Layout"));

            }
            catch (Exception xex)
            {
                LogManager.GetCurrentClassLogger().Error(xex, "Error parsing EventTemplate UIInfo!  XML:" + xmlToLoad.ToString());
            }
        }


        //*************************************************************************
        /// <summary>
        /// Parses UIInfo values from the passed in string
        /// </summary>
        /// <param name="xml">String with the XML to parse.</param>
        //*************************************************************************
        public void LoadXml(string xml)
        {
            // XElement.Parse is outside any try, so malformed text throws to the caller.
            LoadXml(XElement.Parse(xml));
        }


        //*************************************************************************
        /// <summary>
        /// Gets the XML represenataion of this UIInfo
        /// </summary>
        /// <returns>The XML</returns>
        //*************************************************************************
        private XElement ToXML()
        {
            // Example: with a blank theme, a background of "#fff" and a null foreground, the
            // output has kendo-theme="", background="#fff" and foreground="inherit". With a theme
            // set, both colors are written as "inherit" even when they are set.
            if (string.IsNullOrWhiteSpace(KendoTheme) == true)
            {
                return new XElement("UIAttributes",
                    new XAttribute("kendo-theme", ""),
                    new XAttribute("background", string.IsNullOrWhiteSpace(BackgroundColor_HEX) == true ? "inherit" : BackgroundColor_HEX),
                    new XAttribute("foreground", string.IsNullOrWhiteSpace(ForegroundColor_HEX) == true ? "inherit" : ForegroundColor_HEX),
                    new XAttribute("font-size", FontSize_em.ToString()),
                    Layout.GetXml());
            }

            return new XElement("UIAttributes",
                new XAttribute("kendo-theme", KendoTheme),
                new XAttribute("background", "inherit"),
                new XAttribute("foreground", "inherit"),
                new XAttribute("font-size", FontSize_em.ToString()),
                Layout.GetXml());
        }




        /// <summary>
        /// Adds XML and JSON loading to the inherited layout widget and gives it fixed default
        /// geometry.
        /// </summary>
        public class EventWidgetLayoutViewModel : WindowLayoutWidgetViewModel, CALLAREL.CFEModel.Interfaces.IXmlObject
        {
            /// <summary>
            /// Determines if this layout is the default layout (cheks existing layout condition against default)
            /// </summary>
            public bool IsDefault
            {
                get
                {
                    // Compares every geometry value except WidgetId, which setDefaults randomizes,
                    // so a freshly built layout reports true.
                    if (Height == "4" && Left == "0" && Order == 999 && Top == "5" && Width == "20")
                        return true;
                    return false;
                }
            }


            private void setDefaults()
            {
                Height = "4";
                Left = "0";
                Order = 999;
                Top = "5";
                // Each new layout gets a fresh random ID; loading from XML or JSON overwrites it.
                WidgetId = Guid.NewGuid();
                Width = "20";
            }


            public EventWidgetLayoutViewModel()
            {
                setDefaults();
            }


            public EventWidgetLayoutViewModel(XElement xmlToLoad)
            {
                // Defaults are set first, so a null, misnamed or partly bad element keeps them.
                setDefaults();
                LoadXml(xmlToLoad);
            }


            public EventWidgetLayoutViewModel(JToken jsonToLoad)
            {
                setDefaults();

                if (jsonToLoad == null)
                {
                    LogManager.GetCurrentClassLogger().Error("Error parsing UIInfo layout from JSON!  Passed node is null.");
                    return;
                }
                try
                {
                    if (jsonToLoad.HasValues == true)
                    {
                        // Fields load in order. If WidgetId fails to parse, Height, Left, Order
                        // and Top are already loaded, while WidgetId and Width keep their
                        // defaults.
                        Height = jsonToLoad["Height"].Value<string>();
                        Left = jsonToLoad["Left"].Value<string>();
                        Order = jsonToLoad["Order"].Value<int>();
                        Top = jsonToLoad["Top"].Value<string>();
                        WidgetId = Guid.Parse(jsonToLoad["WidgetId"].Value<string>());
                        Width = jsonToLoad["Width"].Value<string>();
                    }

                }
                catch (Exception xex)
                {
                    LogManager.GetCurrentClassLogger().Error(xex, "Error parsing EventTemplate UIInfo layout!  JSON:" + jsonToLoad.ToString());

                }
            }


            #region IXmlObject
            public XElement GetXml()
            {
                // Uses the same attribute names that LoadXml reads, so the output round-trips
                // through LoadXml.
                return new XElement("Layout",
                            new XAttribute("height", Height),
                            new XAttribute("left", Left),
                            new XAttribute("order", Order),
                            new XAttribute("top", Top),
                            new XAttribute("widget-id", WidgetId),
                            new XAttribute("width", Width));
            }


            public void LoadXml(XElement xmlToLoad)
            {
                // A null or misnamed element is logged and leaves the current values in place.
                if (xmlToLoad == null)
                {
                    LogManager.GetCurrentClassLogger().Error("Error parsing UIInfo!  Passed layout node is null.");
                    return;
                }
                if (xmlToLoad.Name.LocalName != "Layout")
                {
                    LogManager.GetCurrentClassLogger().Error("Error parsing EventTemplate UIInfo!  Passed node is not a UI layout attribute item: " + xmlToLoad.ToString());

                    return;
                }
                try
                {
                    Height = xmlToLoad.Attribute("height").Value;
                    Left = xmlToLoad.Attribute("left").Value;
                    // If int.Parse throws, Height and Left are already set, while Order, Top,
                    // WidgetId and Width keep their earlier values.
                    Order = int.Parse(xmlToLoad.Attribute("order").Value);
                    Top = xmlToLoad.Attribute("top").Value;

                    WidgetId = Guid.Parse(xmlToLoad.Attribute("widget-id").Value);

                    Width = xmlToLoad.Attribute("width").Value;

                }
                catch (Exception xex)
                {
                    LogManager.GetCurrentClassLogger().Error(xex, "Error parsing EventTemplate UIInfo layout!  XML:" + xmlToLoad.ToString());
                }
            }


            public void LoadXml(string xml)
            {
                // XElement.Parse is outside any try, so malformed text throws to the caller.
                LoadXml(XElement.Parse(xml));
            }
            #endregion
        }
    }
}
