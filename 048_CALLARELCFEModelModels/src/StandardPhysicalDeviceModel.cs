/*
 * A physical device that can be installed. It keeps an installation history, and finds its current
 * installation by scanning its relationships for a CurrentInstallation link. GetCopy fills only
 * the physical-device properties into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.CustomAttributes;
using CALLAREL.CFEModel.Infrastructure;
using System.Xml.Linq;
using System.ComponentModel.DataAnnotations;
using System.Collections.Immutable;

using XmlElementName = System.Xml.Linq.XName;
using ValidationAttributes = CALLAREL.CustomAttributes.Validation;
using CALLAREL.Validation;
using Newtonsoft.Json;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.CFEModel.Models
{
  public class StandardPhysicalDeviceModel : PhysicalDeviceModel, IInstallableConfigModel
  {
    public StandardPhysicalDeviceModel()
    {
      ConfigModelType = ConcreteType.StandardPhysicalDeviceModel;

      // Starts as an empty list, so callers can enumerate the history before anything assigns it.
      InstallationHistory = new List<DeviceInstallationModel>();
    }

    /// <summary>
    /// Make a copy of just PhysicalDeviceModel properties. 
    /// This copies methods don't actually copy any related configs it is just for displaying device info.
    /// </summary>
    /// <returns></returns>
    public override ConfigModel GetCopy()
    {
      // The copy gets the new empty history from its constructor; this history is not carried
      // over.
      StandardPhysicalDeviceModel copy = new StandardPhysicalDeviceModel();
      populatePhysicalDeviceModelCopy(copy);
      return copy;
    }

    public IEnumerable<DeviceInstallationModel> InstallationHistory { get; set; }

    public IInstallableConfigModel CurrentlyInstalledModel
    {
      get
      {
        // The first CurrentInstallation relationship wins. With none, or with a related model that
        // is not IInstallableConfigModel, the result is null.
        var currentInstallationRelationship = this.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);
        return (currentInstallationRelationship == null ? null : currentInstallationRelationship.RelatedConfigModel) as IInstallableConfigModel;
      }
    }

    public bool IsInstalled
    {
      // True only when CurrentlyInstalledModel finds an installable related model.
      get { return this.CurrentlyInstalledModel != null; }
    }

  }
}
