using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CALLAREL.CFEModel.Models
{
  /// <summary>
  /// Extension helpers that write and read typed child elements of an XElement. The writers and
  /// readers come in pairs and must agree on the text form. Dates use a fixed UTC format with a
  /// trailing Z. Booleans are 1 or 0. RefModels are stored by Name and found again by name in a
  /// reference dictionary. Nullable writers can skip absent values, and the matching readers return
  /// null for a missing element. XmlEncode strips characters XML forbids before entity-encoding.
  /// </summary>
  public static class XmlHelpers
  {
    public static string GetXmlDateTimeString(this DateTime dateTimeValue)
    {
      // A literal Z is appended without converting to UTC, so callers must pass UTC values.
      // Formatting uses the invariant culture.
      return dateTimeValue.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    public static DateTime ParseXmlDateTimeString(this string dateTimeString)
    {
      // With AdjustToUniversal, a string that carries Z or an offset is converted to UTC and gets
      // Kind Utc. A string with no zone marker is not shifted and gets Kind Unspecified.
      DateTime result = DateTime.Parse(dateTimeString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
      if (result.Kind == DateTimeKind.Unspecified)
      {
        // Such unmarked values are labelled UTC without any shift in clock time.
        result = DateTime.SpecifyKind(result, DateTimeKind.Utc);
      }
      return result;
    }

    public static void AddNullableElement(this XElement parentElement, string newChildElementName, string value, bool includeChildIfNullOrEmpty = false, bool wrapInCDATA = false)
    {
      if (includeChildIfNullOrEmpty)
      {
        // When forced, a null or empty value still produces an empty element. Otherwise the text
        // is added, in a CDATA section if wrapInCDATA is set.
        parentElement.Add(new XElement(newChildElementName, string.IsNullOrEmpty(value) ? null : wrapInCDATA ? new XCData(value) : (object)value));
      }
      else if (!string.IsNullOrEmpty(value))
      {
        parentElement.Add(new XElement(newChildElementName, wrapInCDATA ? new XCData(value) : (object)value));
      }
    }

    public static void AddNullableElement(this XElement parentElement, string newChildElementName, int? value, bool includeChildIfNullOrEmpty = false)
    {
      if (includeChildIfNullOrEmpty || value.HasValue)
      {
        // A null value with includeChildIfNullOrEmpty gives an empty element. GetNullableInt32
        // reads that back as null.
        parentElement.Add(new XElement(newChildElementName, value));
      }
    }

    public static void AddNullableElement(this XElement parentElement, string newChildElementName, byte? value, bool includeChildIfNullOrEmpty = false)
    {
      if (includeChildIfNullOrEmpty || value.HasValue)
      {
        parentElement.Add(new XElement(newChildElementName, value));
      }
    }

    public static void AddNullableElement(this XElement parentElement, string newChildElementName, double? value, bool includeChildIfNullOrEmpty = false)
    {
      if (includeChildIfNullOrEmpty || value.HasValue)
      {
        parentElement.Add(new XElement(newChildElementName, value));
      }
    }

    public static void AddNullableElement(this XElement parentElement, string newChildElementName, Guid? value, bool includeChildIfNullOrEmpty = false)
    {
      if (includeChildIfNullOrEmpty || value.HasValue)
      {
        parentElement.Add(new XElement(newChildElementName, value));
      }
    }

    public static void AddNullableElement(this XElement parentElement, string newChildElementName, DateTime? value, bool includeChildIfNullOrEmpty = false)
    {
      if (includeChildIfNullOrEmpty || value.HasValue)
      {
        // Goes through GetXmlDateTimeString rather than XElement's own date formatting, so the
        // text matches what ParseXmlDateTimeString expects.
        parentElement.Add(new XElement(newChildElementName, value.HasValue ? GetXmlDateTimeString(value.Value) : null));
      }
    }

    public static void AddNullableElement(this XElement parentElement, string newChildElementName, RefModel value, bool includeChildIfNullOrEmpty = false)
    {
      if (includeChildIfNullOrEmpty || value != null)
      {
        // Only the Name is written; GetNullableRefModel finds the entry again by that name.
        parentElement.Add(new XElement(newChildElementName, value == null ? null : value.Name));
      }
    }

    public static void AddBooleanElement(this XElement parentElement, string newChildElementName, bool value)
    {
      // Written as 1 or 0; GetBooleanValue treats only "1" as true.
      parentElement.Add(new XElement(newChildElementName, value ? 1 : 0));
    }

    public static RefModel GetFullRefModelFromStub(RefModel refModel, ImmutableDictionary<int, RefModel> referenceDictionary)
    {
      // A stub is a RefModel with an ID of 1 or more and no name. Null, IDs below 1, and models
      // that already have a name are returned unchanged.
      if (refModel == null || refModel.ID < 1 || !string.IsNullOrEmpty(refModel.Name))
      {
        return refModel;
      }
      // For a stub with ID 3 this returns dictionary entry 3. An ID missing from the dictionary
      // throws KeyNotFoundException.
      return referenceDictionary[refModel.ID];
    }

    public static T GetFullRefModelFromStub<T>(T ueRefModel, ImmutableDictionary<int, T> referenceDictionary) where T : RefModel
    {
      if (ueRefModel == null || ueRefModel.ID < 1 || !string.IsNullOrEmpty(ueRefModel.Name))
      {
        return ueRefModel;
      }
      return referenceDictionary[ueRefModel.ID];
    }

    public static string GetNullableString(this XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      // An element that exists but is empty gives "", not null.
      return child == null ? null : child.Value;
    }

    public static int? GetNullableInt32(this XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      // A missing or empty element gives null, but a non-numeric one throws FormatException.
      return child == null || string.IsNullOrEmpty(child.Value) ? (int?)null : int.Parse(child.Value);
    }

    public static short? GetNullableInt16(XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      // A missing element gives null, but an empty element throws FormatException, unlike
      // GetNullableInt32.
      return child == null ? (short?)null : short.Parse(child.Value);
    }

    public static byte? GetNullableByte(this XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      // Text outside 0 to 255 throws OverflowException.
      return child == null ? (byte?)null : byte.Parse(child.Value);
    }

    public static double? GetNullableDouble(XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      // Parses with the invariant culture, matching the form the value is written in.
      return child == null ? (double?)null : double.Parse(child.Value, CultureInfo.InvariantCulture);
    }

    public static Guid? GetNullableGuid(XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      return child == null ? (Guid?)null : Guid.Parse(child.Value);
    }

    public static DateTime? GetNullableDateTime(XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      return child == null ? (DateTime?)null : ParseXmlDateTimeString(child.Value);
    }

    public static RefModel GetNullableRefModel(this XElement parentElement, string childElementName, ImmutableDictionary<int, RefModel> referenceValues)
    {
      XElement child = parentElement.Element(childElementName);
      if (child == null || string.IsNullOrEmpty(child.Value))
      {
        return null;
      }
      // First throws when no reference name matches; an empty element gives null.
      return referenceValues.First(r => r.Value.Name == child.Value).Value;
    }

    public static int GetInt32Value(this XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      // A missing element gives 0. An empty or non-numeric one throws.
      return child == null ? 0 : int.Parse(child.Value);
    }

    public static short GetInt16Value(this XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      return child == null ? (short)0 : short.Parse(child.Value);
    }

    public static bool GetBooleanValue(this XElement parentElement, string childElementName)
    {
      XElement child = parentElement.Element(childElementName);
      // A missing element or any text other than "1", including "true", gives false.
      return child != null && child.Value == "1";
    }

    public static DateTime GetDateTimeValue(XElement parentElement, string childElementName)
    {
      // The element must exist; a missing one throws NullReferenceException.
      return ParseXmlDateTimeString(parentElement.Element(childElementName).Value);
    }

    public static Guid GetGuidValueFromAttribute(this XElement parentElement, string attributeName)
    {
      // The attribute must exist and hold a valid Guid, or this throws.
      return Guid.Parse(parentElement.Attribute(attributeName).Value);
    }

    public static string XmlEncode(this string stringToIncludeInXml)
    {
      try
      {
        XmlConvert.VerifyXmlChars(stringToIncludeInXml);
      }
      catch (XmlException ex)
      {
        // Keep everything before the first invalid character, then drop any invalid characters after it
        int invalidPosition = ex.LinePosition;
        StringBuilder cleaned = new StringBuilder();
        // The code treats LinePosition as 1-based. With a position of 3, the first two characters
        // are kept, index 2 is skipped, and scanning resumes at index 3.
        cleaned.Append(stringToIncludeInXml.Substring(0, invalidPosition - 1));
        for (int index = invalidPosition; index < stringToIncludeInXml.Length; index++)
        {
          char character = stringToIncludeInXml[index];
          // Each character is checked on its own, and any that IsXmlChar rejects are dropped.
          if (XmlConvert.IsXmlChar(character))
          {
            cleaned.Append(character);
          }
        }
        stringToIncludeInXml = cleaned.ToString();
      }
      // Entity-encodes characters such as <, > and & after the cleaning. XmlDecode reverses only
      // this encoding step; removed characters are not restored.
      return WebUtility.HtmlEncode(stringToIncludeInXml);
    }

    public static string XmlDecode(string xmlEncodedString)
    {
      return WebUtility.HtmlDecode(xmlEncodedString);
    }
  }
}
