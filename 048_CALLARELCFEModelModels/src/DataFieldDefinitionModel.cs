using Newtonsoft.Json;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CustomAttributes;
using CALLAREL.CustomAttributes.Validation;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Web.Mvc;
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
	/// <summary>
	/// Base class for data field definitions in CDI files.  (Not a database model class.)
	/// </summary>
	public abstract class DataFieldDefinitionModel : ConfigModel, IDisplayOrderedObject, IDisplayNameObject
	{
		#region Constructors

		/// <summary>
		/// Each lookup here uses First or a dictionary indexer, so the reference model must already
		/// list the Category and Units properties and every XML element name below. If any entry is
		/// missing, construction throws instead of building a partial object.
		/// </summary>
		protected DataFieldDefinitionModel()
		{
			// Category
			var catProp = _referenceModel.UserEditableRefProperties.First(p =>
				p.ParentModelTypeName == nameof(DataFieldDefinitionModel) &&
				p.PropertyName == nameof(Category));
			Category = new UserEditableReferenceModel(catProp);

			// Units
			var unitsProp = _referenceModel.UserEditableRefProperties.First(p =>
				p.ParentModelTypeName == nameof(DataFieldDefinitionModel) &&
				p.PropertyName == nameof(Units));
			Units = new UserEditableReferenceModel(unitsProp);

			// Starts empty rather than null, so callers can add or look up entries without a null
			// check.
			DerivedBaseReferences = new Dictionary<Guid, string>();

            _propDisplayNameXmlElementName = _referenceModel.PropertyNameToXmlElementName["DisplayName"].Name;
            _propNameSuffixXmlElementName = _referenceModel.PropertyNameToXmlElementName["NameSuffix"].Name;
            _propIsEligibleBaseDataFieldXmlElementName = _referenceModel.PropertyNameToXmlElementName["IsEligibleBaseDataField"].Name;
            _propIsIncludedAsRefDataSourceXmlElementName = _referenceModel.PropertyNameToXmlElementName["IsIncludedAsRefDataSourceForCat"].Name;
            _propReferenceOrderInCatXmlElementName = _referenceModel.PropertyNameToXmlElementName["ReferenceOrderInCat"].Name;
            _propIsExcludedFromSAMOSXmlElementName = _referenceModel.PropertyNameToXmlElementName["IsExcludedFromSAMOS"].Name;
            _propNumericPrecisionXmlElementName = _referenceModel.PropertyNameToXmlElementName["NumericPrecision"].Name;
            _propDisplayOrderXmlElementName = _referenceModel.PropertyNameToXmlElementName["DisplayOrder"].Name;
            //-------------
            _propLatitudeFormatXmlElementName = _referenceModel.PropertyNameToXmlElementName["LatitudeFormat"].Name;
            _propLongitudeFormatXmlElementName = _referenceModel.PropertyNameToXmlElementName["LongitudeFormat"].Name;
            _propDatetimeFormatXmlElementName = _referenceModel.PropertyNameToXmlElementName["DatetimeFormat"].Name;
            _propTimeFormatXmlElementName = _referenceModel.PropertyNameToXmlElementName["TimeFormat"].Name;
            //-------------
            _propWindDirConventionXmlElementName = _referenceModel.PropertyNameToXmlElementName["WindDirConvention"].Name;
            _propPressAdjustedToSeaLevelXmlElementName = _referenceModel.PropertyNameToXmlElementName["PressAdjustedToSeaLevel"].Name;
            //-------------
            _propRadiometerDirectionXmlElementName = _referenceModel.PropertyNameToXmlElementName["RadiometerDirection"].Name;
            _propAnemometerZeroLineRefDegXmlElementName = _referenceModel.PropertyNameToXmlElementName["AnemometerZeroLineRefDeg"].Name;

			// These defaults match what LoadXml uses when the matching elements are absent, so a
			// new field and a field read from an older file start out the same.
			IsIncludedAsRefDataSourceForCat = true;
			ReferenceOrderInCat = 999;
		}

		#endregion

		#region Parent (message definition) Name/ID

		/// <summary>
		/// The name of the message definition.
		/// </summary>
		public string MessageDefName
		{
			get
			{
				// Gives null when there is no OwnedBy relationship; only the first OwnedBy
				// relationship is used.
				return Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel.Name;
			}
		}

		/// <summary>
		/// The ID of the parent message definition.
		/// </summary>
		public Guid MessageDefId
		{
			get
			{
				// Gives Guid.Empty rather than null when no owner relationship exists, so callers
				// must compare against Guid.Empty.
				return Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel.ID ?? Guid.Empty;
			}
		}

		#endregion

		#region Basic Properties

		/// <summary>
		/// Data field category.
		/// </summary>
		[CriticalRequired, IncludeInSearch(false, "Category")]
		[IsSamosBreakingAttribute]
		public UserEditableReferenceModel Category { get; set; }

		/// <summary>
		/// Display name (modifyable name).
		/// </summary>
		[CriticalRequired(ErrorMessage = "The Display Name is required."), CriticalStringLength(maximumLength: 64, ErrorMessage = "Display Name cannot be more than 64 characters."), IncludeInSearch(false, "Display Name")]
		[IsSamosBreakingAttribute]
		public virtual string DisplayName { get; set; }

		/// <summary>
		/// Used to differentiate what would otherwise be identical data fields in the output header.
		/// </summary>
		public virtual string NameSuffix { get; set; }

		/// <summary>
		/// Data field units
		/// </summary>
		[CriticalRequired(ErrorMessage = "Units are required."), IncludeInSearch(false, "Units")]
		[IsSamosBreakingAttribute]
		public UserEditableReferenceModel Units { get; set; }

		#endregion

		#region Derivation

		/// <summary>
		/// Whether or not this data field is eligible to be used as a base data field in a DerivedDataFieldDef.
		/// </summary>
		public virtual bool IsEligibleBaseDataField { get; set; }

		/// <summary>
		/// Whether or not to allow this data field to act as a reference data source (in a DFCat reference: 'derivedCat').
		/// </summary>
		public bool IsIncludedAsRefDataSourceForCat { get; set; }

		/// <summary>
		/// Order in which to try to grab values when multiple data fields are referenced for use as reference data source for a
		/// particular DFCat.  Only one of the referenced data fields (for a particular DFCat) will be used to populate reference
		/// values in the derived data field.  Referenced data fields are evaluated in descending order; therefore, if values
		/// are available for the first referenced field, they will be used, and the second field will not even be checked.  Additionally,
		/// if there are two derived data fields for the same DFCat within a single message, the reference data sources are shared
		/// among the two -- if DF1 takes the data from ref fields 1,2,3 and DF2 references fields 2,3,4 these will always be distinct,
		/// leaving fields 2 and 3 unused and resulting in no data for either DF1 or DF2.
		/// This value cannot be negative -- zero is the highest reference order refers to the location.
		/// </summary>
		public int ReferenceOrderInCat { get; set; }

		#endregion

		/// <summary>
		/// Whether or not to exclude this data field from all SAMOS-related output files (including summary metadata files if 'Output Base Data Fields Only' is not checked).
		/// </summary>
		public bool IsExcludedFromSAMOS { get; set; }

		/// <summary>
		/// Numeric precision
		/// </summary>
		[IncludeInSearch(false, "Numeric Precision")]
		[IsSamosBreakingAttribute]
		public virtual byte? NumericPrecision { get; set; }

		/// <summary>
		/// The order in which the data fields are displayed on the list page.
		/// </summary>
		public override short DisplayOrder { get; set; }

		/// <summary>
		/// Whether or not the data field is of the derived type.
		/// </summary>
		public virtual bool IsDerived => false;

		/// <summary>
		/// Whether or not the fields of the data field definition (message definition) that owns this data field definition are 
		/// editable by the user, i.e. whether or not the fields of this data field definition are editable by the user.
		/// </summary>
		public bool? IsEnabledOwner
		{
			get
			{
				// Null means no relationships are loaded yet. This differs from false, which means
				// an owner was checked and found not enabled.
				if (Relationships.Count == 0) return null;

				var owner = Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as MessageDefinitionModel;
				// An owner that is not a MessageDefinitionModel, or a missing OwnedBy
				// relationship, also yields false.
				return owner != null && owner.IsEnabled ? owner.IsEnabledOwner.GetValueOrDefault() : false;		// Since the IsEnabled logics of CrossCheckMessageDefModel and ComputationMessageDefModel
																							// are based on IsEnabledOwner of their referenced message def's, if one of those or this one are not
																							// enabled, then this one should be not enabled.
			}
		}

		/// <summary>
		/// Latitude Format
		/// </summary>
		[IncludeInSearch(false, "Latitude Format")]
		[IsSamosBreakingAttribute]
		public virtual RefModel LatitudeFormat { get; set; }

		/// <summary>
		/// Whether a value for LatitudeFormat should be shown on the web page.
		/// </summary>
		public bool ShowLatitudeFormat => Category.SelectedRefModel != null && Category.SelectedRefModel.Name == "Latitude";

		/// <summary>
		/// Longitude Format
		/// </summary>
		[IncludeInSearch(false, "Longitude Format")]
		[IsSamosBreakingAttribute]
		public virtual RefModel LongitudeFormat { get; set; }

		/// <summary>
		/// Whether a value for LongitudeFormat should be shown on the web page.
		/// </summary>
		public bool ShowLongitudeFormat => Category.SelectedRefModel != null && Category.SelectedRefModel.Name == "Longitude";

		/// <summary>
		/// Whether or not to show a hidden div for field position.
		/// </summary>
		public bool ShowLatLonDirFieldPosition
		{
			// Category IDs 6 and 7 are compared directly here, while the other Show properties
			// compare category names. Renaming a category will not change this result, but
			// renumbering one will.
			get
			{
				// Hide field position for any DF category not of "Latitude" or "Longitude".
				if (!(this is DelimitedDataFieldDefModel || this is DerivedDataFieldDefModel) || Category.SelectedRefModel == null ||
					(Category.SelectedRefModel.ID != 6 && Category.SelectedRefModel.ID != 7))
					return false;

				// Hide field position if Latitude or Longitude is of decimal degrees.
				if (LatitudeFormat != null && LatitudeFormat.Name == "Decimal Degrees")
					return false;

				// Either format being Decimal Degrees hides the position, even when it belongs to
				// the other axis than the selected category.
				if (LongitudeFormat != null && LongitudeFormat.Name == "Decimal Degrees")
					return false;

				// Reached only for delimited or derived fields in category 6 or 7 whose formats
				// are unset or not Decimal Degrees.
				return true;
			}
		}

		/// <summary>
		/// Datetime Format
		/// </summary>
		[IncludeInSearch(false, "Datetime Format")]
		[IsSamosBreakingAttribute]
		public virtual RefModel DatetimeFormat { get; set; }

		/// <summary>
		/// Whether a value for DatetimeFormat should be shown on the web page.
		/// </summary>
		public bool ShowDatetimeFormat => Category.SelectedRefModel != null && Category.SelectedRefModel.Name == "Datetime";

		/// <summary>
		/// Time Format
		/// </summary>
		[IncludeInSearch(false, "Time Format")]
		[IsSamosBreakingAttribute]
		public virtual RefModel TimeFormat { get; set; }

		/// <summary>
		/// Whether a value for TimeFormat should be shown on the web page.
		/// </summary>
		public bool ShowTimeFormat => Category.SelectedRefModel != null && Category.SelectedRefModel.Name == "Time";

		/// <summary>
		/// Wind Direction Convention
		/// </summary>
		[IncludeInSearch(false, "Wind Direction Convention")]
		[IsSamosBreakingAttribute]
		public virtual RefModel WindDirConvention { get; set; }

		/// <summary>
		/// Whether a value for WindDirConvention should be shown on the web page.
		/// </summary>
		public bool ShowWindDirConvention => Category.SelectedRefModel != null && Category.SelectedRefModel.Name == "Relative Wind Direction";

		/// <summary>
		/// Pressure Adjusted to Sea Level
		/// </summary>
		[IncludeInSearch(false, "Pressure Adjusted to Sea Level")]
		[IsSamosBreakingAttribute]
		public virtual RefModel PressAdjustedToSeaLevel { get; set; }

		/// <summary>
		/// Whether a value for PressAdjustedToSeaLevel should be shown on the web page.
		/// </summary>
		public bool ShowPressAdjustedToSeaLevel => Category.SelectedRefModel != null && Category.SelectedRefModel.Name == "Atmospheric Pressure";

		/// <summary>
		/// Radiometer Direction
		/// </summary>
		[IncludeInSearch(false, "Radiometer Direction")]
		[IsSamosBreakingAttribute]
		public virtual RefModel RadiometerDirection { get; set; }

		/// <summary>
		/// Whether a value for RadiometerDirection should be shown on the web page.
		/// </summary>
		public bool ShowRadiometerDirection => Category.SelectedRefModel != null && (Category.SelectedRefModel.Name == "Shortwave Radiation" || Category.SelectedRefModel.Name == "Longwave Radiation");

		/// <summary>
		/// Anemometer Zero Line Ref
		/// </summary>
		[IncludeInSearch(false, "Anemometer Zero Line Ref (deg)")]
		[IsSamosBreakingAttribute]
		public virtual int? AnemometerZeroLineRefDeg { get; set; }

		/// <summary>
		/// Whether or not to show "anm_zero_ (deg)".
		/// </summary>
		public bool ShowAnemometerZeroLineRefDeg => Category.SelectedRefModel != null && Category.SelectedRefModel.Name == "Relative Wind Direction";

		/// <summary>
		/// Key: ID of message def that owns the derived data field.
		/// Value: Contents of the reference_sources tag in the data_field_def element in an xml file corresponding to the specified message def ID.
		/// </summary>
		public Dictionary<Guid, string> DerivedBaseReferences { get; set; }

		#region Validation


		/// <summary>
		/// The order matters. Attribute checks and reference checks run first, then the Units
		/// length check. Everything after the IsEnabledAllOwners test is skipped for fields whose
		/// owners are not all enabled, so those fields get no category, format or units warnings.
		/// </summary>
		public override void Validate(ModelStateDictionary modelState)
		{
			// CustomAttributes.Validation attributes
			base.Validate(modelState);

			validateUserEditableReferenceModel(this, Category, ref modelState);
			validateUserEditableReferenceModel(this, Units, ref modelState);

			var errPropName = "";
			var errMsg = "";

			// Length of Units.UserEnteredValue.
			if (Units.UserEnteredValue != null && Units.UserEnteredValue.Length > 32)
			{
				// This check runs even for disabled owners, because the limit of 32 characters
				// applies to stored data regardless of editability. For example, 33 characters
				// adds an error.
				errPropName = "Units.UserEnteredValue";
				errMsg = "\"Other Units\" length cannot be more than 32 characters.";
				AddError(errPropName, errMsg, ref modelState, Units.FriendlyName, true);
			}

			// Errors and warnings specific only to enabled owner of this model.
			if (!IsEnabledAllOwners) return;

			// Unspecified category.
			if (Category.SelectedRefModel?.Name == "Unspecified")
			{
				// Only this check and the four format checks below add errors. The later checks
				// only add warnings, which do not block saving through modelState.
				errPropName = "Category.SelectedRefModel.ID";
				errMsg = "Unspecified is not a valid data field category.  Please select an existing category from the list.";
				AddError(errPropName, errMsg, ref modelState, "Category");
			}

			// Required Latitude / Longitude / DateTime / Time formats.
			if (Category.SelectedRefModel?.Name == "Latitude" && LatitudeFormat == null)
			{
				// The format checks match category names exactly, so a renamed category silently
				// stops requiring its format.
				errPropName = $"{nameof(LatitudeFormat)}.{nameof(LatitudeFormat.ID)}";
				errMsg = "A latitude format must be entered for data fields in the Latitude category.";
				AddError(errPropName, errMsg, ref modelState, "Latitude Format");
			}
			if (Category.SelectedRefModel?.Name == "Longitude" && LongitudeFormat == null)
			{
				errPropName = $"{nameof(LongitudeFormat)}.{nameof(LongitudeFormat.ID)}";
				errMsg = "A longitude format must be entered for data fields in the Longitude category.";
				AddError(errPropName, errMsg, ref modelState, "Longitude Format");
			}
			if (Category.SelectedRefModel?.Name == "Time" && TimeFormat == null)
			{
				errPropName = $"{nameof(TimeFormat)}.{nameof(TimeFormat.ID)}";
				errMsg = "A time format must be entered for data fields in the Time category.";
				AddError(errPropName, errMsg, ref modelState, "Time Format");
			}
			if (Category.SelectedRefModel?.Name == "Datetime" && DatetimeFormat == null)
			{
				errPropName = $"{nameof(DatetimeFormat)}.{nameof(DatetimeFormat.ID)}";
				errMsg = "A datetime format must be entered for data fields in the Datetime category.";
				AddError(errPropName, errMsg, ref modelState, "Datetime Format");
			}

			// Warning if data field units are not standard for the  selected category.
			if (Category != null && Units != null && Category.SelectedRefModel != null && Units.SelectedRefModel != null &&
				!Category.SelectedRefModel.IsOtherItem && Category.SelectedRefModel.Name != "Unspecified" &&
				(Category.SelectedRefModel as DataFieldCatModel).StandardUnits.Any() &&
				!(Category.SelectedRefModel as DataFieldCatModel).StandardUnits.Any(u => u.ID == Units.SelectedRefModel.ID))
			{
				// Units are warned about only when the category is a listed, non-other,
				// non-Unspecified category with a non-empty StandardUnits list. An empty list
				// accepts any unit. For example, if StandardUnits holds IDs {3, 5} and Units has
				// ID 4, a warning is raised; if it has ID 5, no warning is raised.
				errPropName = $"{nameof(Units)}.{nameof(Units.SelectedRefModel)}.{nameof(Units.SelectedRefModel.ID)}";
				errMsg = $"The data field Units ({Units.SelectedRefModel.Name}) is not a standard selection for data field Category ({Category.SelectedRefModel.Name}).";
				AddWarning(errPropName, errMsg, nameof(Units));
			}

			// Warning if wind direction convention is not indicated.
			if (Category.SelectedRefModel?.Name == "Relative Wind Direction" && WindDirConvention == null)
			{
				errPropName = $"{nameof(WindDirConvention)}.{nameof(WindDirConvention.ID)}";
				errMsg = "Please enter whether this is the direction FROM which or TO which the wind is blowing.";
				AddWarning(errPropName, errMsg, "Wind Direction Convention");
			}

			// Warning if pressure adjustment to sea-level is not indicated.
			if (Category.SelectedRefModel?.Name == "Atmospheric Pressure" && (PressAdjustedToSeaLevel == null || PressAdjustedToSeaLevel.Name == "Unknown"))
			{
				errPropName = $"{nameof(PressAdjustedToSeaLevel)}.{nameof(PressAdjustedToSeaLevel.ID)}";
				// Null and an explicit "Unknown" both warn, with different text so the user can
				// tell a blank selection from a deliberate Unknown.
				errMsg = PressAdjustedToSeaLevel == null
					? "Please enter whether this pressure has been adjusted to sea-level or not."
					: "Unknown entered -- please enter whether this pressure has been adjusted to sea-level or not.";
				AddWarning(errPropName, errMsg, "Atmospheric Pressure");
			}

			// Warning if radiometer direction  is not indicated.
			if ((Category.SelectedRefModel?.Name == "Shortwave Radiation" || Category.SelectedRefModel?.Name == "Longwave Radiation")
				&& (RadiometerDirection == null || RadiometerDirection.Name == "Unknown"))
			{
				errPropName = $"{nameof(RadiometerDirection)}.{nameof(RadiometerDirection.ID)}";
				// Same rule as for pressure: both shortwave and longwave categories require a
				// direction, and "Unknown" counts as unanswered.
				errMsg = RadiometerDirection == null
					? "Please enter whether the radiometer that generated this value is oriented UP or DOWN."
					: "Unknown entered -- please enter whether the radiometer that generated this value is directed UP or DOWN.";
				AddWarning(errPropName, errMsg, "Radiometer Direction");
			}

			// Warning if anemometer w/r/t deg is not specified.
			if (Category.SelectedRefModel?.Name == "Relative Wind Direction" && !AnemometerZeroLineRefDeg.HasValue)
			{
				// Shares its category test with WindDirConvention, so a relative wind direction
				// field can raise two separate warnings.
				errPropName = nameof(AnemometerZeroLineRefDeg);
				errMsg = "Please enter the orientation of the zero ref on the anemometer that generated this value in deg measured clockwise from the bow.";
				AddWarning(errPropName, errMsg, "Anemometer Zero Line Ref (deg)");
			}
		}

		#endregion

		#region Serialization

		/// <summary>
		/// Gets an XML element and all sub-elements that represent this object.  This is one instance of a 
		/// data_field_definition element in a message definition file's config_model element.
		/// </summary>
		/// <returns>XML element representing this object.</returns>
		public override XElement GetXml()
		{
			// GetXml is not read-only. It replaces stub reference models on Category, Units and
			// each format with the full models from the reference data, so properties may hold
			// different instances afterward.
			var xml = new XElement("data_field_definition");

			xml.Add(new XAttribute("data_field_def_id", ID));

			xml.Add(new XElement(_propNameXmlElementName, Name));
			XmlHelpers.AddNullableElement(xml, _propDescriptionXmlElementName, Description);
			XmlHelpers.AddNullableElement(xml, _propCommentXmlElementName, Comment);
			XmlHelpers.AddNullableElement(xml, _propKeywordsXmlElementName, Keywords);

			// ConfigModelType must have an entry in ConcreteTypeMetadata, or the indexer throws.
			xml.Add(new XElement("data_field_type", _referenceModel.ConcreteTypeMetadata[ConfigModelType].DbTypeName));
			xml.Add(new XElement(_propDisplayNameXmlElementName, DisplayName));

			// The stub is resolved before its Name is written. A stub that carries only an ID
			// would otherwise produce an empty category element.
			Category.SelectedRefModel = XmlHelpers.GetFullRefModelFromStub(Category.SelectedRefModel,
				_referenceModel.DataFieldCategories.ToImmutableDictionary(k => k.Key, v => (UERefModel)v.Value));
			// Only the name is written, and LoadXml matches on that name. The category and units
			// names must therefore stay unique and stable for files to round-trip.
			xml.Add(new XElement(Category.SelectedItemXmlElementName, Category.SelectedRefModel?.Name));
			XmlHelpers.AddNullableElement(xml, Category.UserEnteredValueXmlElementName, Category.UserEnteredValue, true);

			XmlHelpers.AddNullableElement(xml, _propNameSuffixXmlElementName, NameSuffix);

			Units.SelectedRefModel = XmlHelpers.GetFullRefModelFromStub(Units.SelectedRefModel,
				_referenceModel.Units.ToImmutableDictionary(k => k.Key, v => (UERefModel)v.Value));
			xml.Add(new XElement(Units.SelectedItemXmlElementName, Units.SelectedRefModel?.Name));
			XmlHelpers.AddNullableElement(xml, Units.UserEnteredValueXmlElementName, Units.UserEnteredValue, true);

			XmlHelpers.AddBooleanElement(xml, _propIsEligibleBaseDataFieldXmlElementName, IsEligibleBaseDataField);
			XmlHelpers.AddBooleanElement(xml, _propIsIncludedAsRefDataSourceXmlElementName, IsIncludedAsRefDataSourceForCat);
			// Written even when it still holds the default of 999, so a saved file never needs the
			// missing-element fallback.
			xml.Add(new XElement(_propReferenceOrderInCatXmlElementName, ReferenceOrderInCat));
			XmlHelpers.AddBooleanElement(xml, _propIsExcludedFromSAMOSXmlElementName, IsExcludedFromSAMOS);

			XmlHelpers.AddNullableElement(xml, _propNumericPrecisionXmlElementName, NumericPrecision);
			xml.Add(new XElement(_propDisplayOrderXmlElementName, DisplayOrder));

			// Formats with ID zero or below are left out entirely, so reading the file back gives
			// null for them rather than an empty selection.
			if (LatitudeFormat != null && LatitudeFormat.ID > 0)
			{
				LatitudeFormat = XmlHelpers.GetFullRefModelFromStub(LatitudeFormat,
				_referenceModel.LatitudeFormats.ToImmutableDictionary(k => k.Key, v => (RefModel)v.Value));
				XmlHelpers.AddNullableElement(xml, _propLatitudeFormatXmlElementName, LatitudeFormat);
			}
			if (LongitudeFormat != null && LongitudeFormat.ID > 0)
			{
				LongitudeFormat = XmlHelpers.GetFullRefModelFromStub(LongitudeFormat,
				_referenceModel.LongitudeFormats.ToImmutableDictionary(k => k.Key, v => (RefModel)v.Value));
				XmlHelpers.AddNullableElement(xml, _propLongitudeFormatXmlElementName, LongitudeFormat);
			}
			if (DatetimeFormat != null && DatetimeFormat.ID > 0)
			{
				DatetimeFormat = XmlHelpers.GetFullRefModelFromStub(DatetimeFormat, _referenceModel.DatetimeValueFormats);
				XmlHelpers.AddNullableElement(xml, _propDatetimeFormatXmlElementName, DatetimeFormat);
			}
			if (TimeFormat != null && TimeFormat.ID > 0)
			{
				TimeFormat = XmlHelpers.GetFullRefModelFromStub(TimeFormat, _referenceModel.TimeValueFormats);
				XmlHelpers.AddNullableElement(xml, _propTimeFormatXmlElementName, TimeFormat);
			}
			if (WindDirConvention != null && WindDirConvention.ID > 0)
			{
				WindDirConvention = XmlHelpers.GetFullRefModelFromStub(WindDirConvention, _referenceModel.WindDirectionConventions);
				XmlHelpers.AddNullableElement(xml, _propWindDirConventionXmlElementName, WindDirConvention);
			}
			if (PressAdjustedToSeaLevel != null && PressAdjustedToSeaLevel.ID > 0)
			{
				PressAdjustedToSeaLevel = XmlHelpers.GetFullRefModelFromStub(PressAdjustedToSeaLevel, _referenceModel.PressAdjustedToSeaLevels);
				XmlHelpers.AddNullableElement(xml, _propPressAdjustedToSeaLevelXmlElementName, PressAdjustedToSeaLevel);
			}
			if (RadiometerDirection != null && RadiometerDirection.ID > 0)
			{
				RadiometerDirection = XmlHelpers.GetFullRefModelFromStub(RadiometerDirection, _referenceModel.RadiometerDirections);
				XmlHelpers.AddNullableElement(xml, _propRadiometerDirectionXmlElementName, RadiometerDirection);
			}

			// Written without an ID test because it is a plain nullable number, not a reference
			// model.
			XmlHelpers.AddNullableElement(xml, _propAnemometerZeroLineRefDegXmlElementName, AnemometerZeroLineRefDeg);

			return xml;
		}

		/// <summary>
		/// Reads an XML element and all sub-elements into this object.  This is one instance of a
		/// data_field_definition element in a message definition file's config_model element.
		/// </summary>
		public override void LoadXml(XElement xml)
		{
			// Any other element is ignored silently and leaves the object unchanged, with no error
			// raised.
			if (xml.Name.LocalName != "data_field_definition") return;

			// Name is not read here, even though GetXml writes it.
			ID = xml.GetGuidValueFromAttribute("data_field_def_id");

			Description = xml.GetNullableString(_propDescriptionXmlElementName);
			Comment = xml.GetNullableString(_propCommentXmlElementName);
			Keywords = xml.GetNullableString(_propKeywordsXmlElementName);

			// The category element must be present. An empty value only leaves the current
			// selection as it was; a missing element throws.
			if (!string.IsNullOrEmpty(xml.Element(Category.SelectedItemXmlElementName).Value))
			{
				if (_referenceModel.DataFieldCategories.FirstOrDefault(r => r.Value.Name == xml.Element(Category.SelectedItemXmlElementName).Value).Value == null)
				{
					// A category name that matches no known category is not rejected. The field is
					// loaded with the entry at key 32 so that display and validation still see a
					// category.
					Category.SelectedRefModel = _referenceModel.DataFieldCategories[32];
				}
				else
				{
					// The lookup repeats the name match; the first category with that name wins if
					// names repeat.
					Category.SelectedRefModel = _referenceModel.DataFieldCategories.First(
					r => r.Value.Name == xml.Element(Category.SelectedItemXmlElementName).Value).Value;
				}
			}
			Category.UserEnteredValue = xml.Element(Category.UserEnteredValueXmlElementName) == null
				? (string)null : xml.Element(Category.UserEnteredValueXmlElementName).Value;

			// The display name element is required; a file without it cannot be loaded.
			DisplayName = xml.Element(_propDisplayNameXmlElementName).Value;

			NameSuffix = xml.Element(_propNameSuffixXmlElementName) == null
				? (string)null : xml.Element(_propNameSuffixXmlElementName).Value;

			// Units has no fallback like Category. A non-empty name that matches no known unit
			// makes First throw, which stops the load.
			if (!string.IsNullOrEmpty(xml.Element(Units.SelectedItemXmlElementName).Value))
			{
				Units.SelectedRefModel = _referenceModel.Units.First(r => r.Value.Name == xml.Element(Units.SelectedItemXmlElementName).Value).Value;
			}
			// Read through GetNullableString, so an absent element gives null rather than failing.
			Units.UserEnteredValue = xml.GetNullableString(Units.UserEnteredValueXmlElementName);

			IsEligibleBaseDataField = xml.GetBooleanValue(_propIsEligibleBaseDataFieldXmlElementName);

			if (xml.Element(_propIsIncludedAsRefDataSourceXmlElementName) == null)
			{	// _propIsIncludedAsRefDataSourceXmlElementName may not exist for derived data fields that existed before submit 4.0.4.
				IsIncludedAsRefDataSourceForCat = true;		// By default, IsIncludedAsRefDataSourceForCat = true
			}
			else
			{
				IsIncludedAsRefDataSourceForCat = xml.GetBooleanValue(_propIsIncludedAsRefDataSourceXmlElementName);
			}

			if (xml.Element(_propReferenceOrderInCatXmlElementName) == null)
			{	// _propReferenceOrderInCatXmlElementName may not exist for derived data fields that existed before submit 4.0.4.
				ReferenceOrderInCat = 999;		// By default, ReferenceOrderInCat = a very large number, i.e. 999
			}
			else
			{
				// The stored value is taken as is; this method does not check that it is zero or
				// more.
				ReferenceOrderInCat = xml.GetInt32Value(_propReferenceOrderInCatXmlElementName);
			}

			if (xml.Element(_propIsExcludedFromSAMOSXmlElementName) == null)
			{	// _propIsExcludedFromSAMOSXmlElementName may not exist for data field definition xml files changed in the code changes for version 4_0_3_P4.
				IsExcludedFromSAMOS = false;								// For data fields that have been edited in version 4_0_3_P4, the value would be true now.
			}																// However, it is fine to designate it to false because the header exclusion fix had been deployed.
			else
			{
				IsExcludedFromSAMOS = xml.GetBooleanValue(_propIsExcludedFromSAMOSXmlElementName);
			}

			// An absent precision element keeps the field without a fixed precision rather than
			// defaulting to zero.
			NumericPrecision = xml.GetNullableByte(_propNumericPrecisionXmlElementName);
			// DisplayOrder is read as a 16-bit value to match its short type. Values outside that
			// range in the file cannot load.
			DisplayOrder = xml.GetInt16Value(_propDisplayOrderXmlElementName);

			// Each format is resolved against the same reference tables that GetXml uses, so an
			// element omitted there for an ID of zero or below comes back here as null.
			LatitudeFormat = xml.GetNullableRefModel(_propLatitudeFormatXmlElementName,
				_referenceModel.LatitudeFormats.ToImmutableDictionary(k => k.Key, v => (RefModel)v.Value));
			LongitudeFormat = xml.GetNullableRefModel(_propLongitudeFormatXmlElementName,
				_referenceModel.LongitudeFormats.ToImmutableDictionary(k => k.Key, v => (RefModel)v.Value));
			DatetimeFormat = xml.GetNullableRefModel(_propDatetimeFormatXmlElementName, _referenceModel.DatetimeValueFormats);
			TimeFormat = xml.GetNullableRefModel(_propTimeFormatXmlElementName, _referenceModel.TimeValueFormats);
			WindDirConvention = xml.GetNullableRefModel(_propWindDirConventionXmlElementName, _referenceModel.WindDirectionConventions);
			PressAdjustedToSeaLevel = xml.GetNullableRefModel(_propPressAdjustedToSeaLevelXmlElementName, _referenceModel.PressAdjustedToSeaLevels);
			RadiometerDirection = xml.GetNullableRefModel(_propRadiometerDirectionXmlElementName, _referenceModel.RadiometerDirections);

			AnemometerZeroLineRefDeg = xml.GetNullableInt32(_propAnemometerZeroLineRefDegXmlElementName);
		}

		#endregion

		#region Private Fields

		// XML element name for each relevant property.
		protected readonly string _propDisplayNameXmlElementName;
		protected readonly string _propNameSuffixXmlElementName;
		protected readonly string _propIsEligibleBaseDataFieldXmlElementName;
		protected readonly string _propIsIncludedAsRefDataSourceXmlElementName;
		protected readonly string _propReferenceOrderInCatXmlElementName;
		protected readonly string _propNumericPrecisionXmlElementName;
		protected readonly string _propDisplayOrderXmlElementName;
		protected readonly string _propLatitudeFormatXmlElementName;
		protected readonly string _propLongitudeFormatXmlElementName;
		protected readonly string _propDatetimeFormatXmlElementName;
		protected readonly string _propTimeFormatXmlElementName;
		protected readonly string _propIsExcludedFromSAMOSXmlElementName;
		protected readonly string _propWindDirConventionXmlElementName;
		protected readonly string _propPressAdjustedToSeaLevelXmlElementName;
		protected readonly string _propRadiometerDirectionXmlElementName;
		protected readonly string _propAnemometerZeroLineRefDegXmlElementName;

		#endregion
	}
}
