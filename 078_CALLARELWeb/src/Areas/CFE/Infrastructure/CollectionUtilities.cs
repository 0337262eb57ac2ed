using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using Kendo.Mvc.Extensions;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.CFEViewModels;

namespace CALLAREL.Web.Areas.CFE.Infrastructure
{
	/// <summary>
	/// Handles all of the display order changes that need to be made when adding/removing/moving models/nodes
	/// Returns the set of all the ConfigModel GUIDs affected by the operation
	/// </summary>
	public class CollectionUtilities
	{
		private readonly IWorkingConfigurationRepository _configRepository;
		private readonly NavHierarchyViewModel _navHierarchy;


		public CollectionUtilities(IWorkingConfigurationRepository configRepository, NavHierarchyViewModel navHierarchy = null)
		{
			_configRepository = configRepository;
			_navHierarchy = navHierarchy;
		}


		#region Top Level ConfigModel Methods

		public HashSet<Guid> MoveTopLevelConfigModel(ConfigModel topLevelConfigModel, short newDisplayOrder)
		{
			// The model is first removed from its current group and then inserted at the new
			// order. Removal closes the old gap before the insert opens the new one, so the two
			// shifts never overlap. The returned set is the union of the ids changed by both
			// steps.
			var returnIDs = prepForTopLevelConfigModelDelete(topLevelConfigModel);
			topLevelConfigModel.DisplayOrder = newDisplayOrder;
			returnIDs.AddRange(prepForTopLevelConfigModelAdd(topLevelConfigModel));

			_configRepository.EditWorkingConfigModel(topLevelConfigModel);

			return returnIDs;
		}

		public HashSet<Guid> DeleteTopLevelConfigModel(ConfigModel modelBeingDeleted)
		{
			var returnIDs = prepForTopLevelConfigModelDelete(modelBeingDeleted);

			_configRepository.DeleteWorkingConfigModel(modelBeingDeleted);

			return returnIDs;
		}

		public HashSet<Guid> AddTopLevelConfigModel(ConfigModel modelBeingAdded)
		{
			var returnIDs = prepForTopLevelConfigModelAdd(modelBeingAdded);

			_configRepository.AddWorkingConfigModel(modelBeingAdded);

			return returnIDs;
		}

		#endregion

		#region Child ConfigModel Methods

		public HashSet<Guid> MoveChildConfigModel(ConfigModel childBeingMoved, ConfigModel oldOwner, ConfigModel newOwner, short newDisplayOrder)
		{
			// The child is removed from the old owner before the new order is assigned. Removal
			// uses the child's old order, so assigning the new one first would shift the wrong
			// siblings. The same ordering applies when oldOwner and newOwner are the same model.
			var returnIDs = prepForChildConfigModelDelete(childBeingMoved, oldOwner);

			childBeingMoved.DisplayOrder = newDisplayOrder;
			returnIDs.AddRange(prepForChildConfigModelAdd(childBeingMoved, newOwner));

			_configRepository.EditWorkingConfigModel(childBeingMoved);
			_configRepository.EditWorkingConfigModel(oldOwner);
			_configRepository.EditWorkingConfigModel(newOwner);

			return returnIDs;
		}

		public HashSet<Guid> DeleteChildConfigModel(ConfigModel childBeingDeleted, ConfigModel owner)
		{
			var returnIDs = prepForChildConfigModelDelete(childBeingDeleted, owner);

			_configRepository.DeleteWorkingConfigModel(childBeingDeleted);
			_configRepository.EditWorkingConfigModel(owner);

			return returnIDs;
		}

		public HashSet<Guid> AddChildConfigModel(ConfigModel childBeingAdded, ConfigModel owner)
		{
			var returnIDs = prepForChildConfigModelAdd(childBeingAdded, owner);

			_configRepository.AddWorkingConfigModel(childBeingAdded);
			_configRepository.EditWorkingConfigModel(owner);

			return returnIDs;
		}

		#endregion

		#region Child Relationship Methods

		public HashSet<Guid> RemoveOwnerRelationship(ConfigModel child, ConfigModel owner)
		{
			var returnIDs = prepForChildConfigModelDelete(child, owner);

			_configRepository.EditWorkingConfigModel(child);
			_configRepository.EditWorkingConfigModel(owner);

			return returnIDs;
		}

		public HashSet<Guid> AddOwnerRelationship(ConfigModel child, ConfigModel owner)
		{
			var returnIDs = prepForChildConfigModelAdd(child, owner);

			_configRepository.EditWorkingConfigModel(child);
			_configRepository.EditWorkingConfigModel(owner);

			return returnIDs;
		}

		#endregion

		#region Child NavNodeViewModel Methods

		/// <summary>
		/// Don't bother returning the configurations who are being changed, because they are already covered by other calls to move other types of configurations, which handle display orders on a configuration side, not a Nav Hierarchy side
		/// </summary>
		public void MoveNavNodeViewModel(NavNodeViewModel childBeingMoved, NavNodeViewModel oldParent, NavNodeViewModel newParent, short newDisplayOrder)
		{
			// The node is removed from the old parent before its order changes, because removal
			// shifts siblings relative to the old DisplayOrder. The node is not removed from
			// NavNodeViewModels, since it still exists and is only relinked.
			prepForNavNodeDelete(childBeingMoved, oldParent);

			childBeingMoved.DisplayOrder = newDisplayOrder;
			prepForNavNodeAdd(childBeingMoved, newParent);
		}

		/// <summary>
		/// Don't bother returning the configurations who are being changed, because they are already covered by other calls to move other types of configurations, which handle display orders on a configuration side, not a Nav Hierarchy side
		/// </summary>
		public void DeleteNavNodeViewModel(NavNodeViewModel childBeingDeleted, NavNodeViewModel parent)
		{
			prepForNavNodeDelete(childBeingDeleted, parent);

			// The node is unlinked from its parent and its siblings are shifted first, and only
			// then is it dropped from the lookup. The reorder step reads sibling nodes from
			// NavNodeViewModels.
			_navHierarchy.NavNodeViewModels.Remove(childBeingDeleted.NodeId);
		}

		/// <summary>
		/// Don't bother returning the configurations who are being changed, because they are already covered by other calls to move other types of configurations, which handle display orders on a configuration side, not a Nav Hierarchy side
		/// </summary>
		public void AddNavNodeViewModel(NavNodeViewModel childBeingAdded, NavNodeViewModel parent)
		{
			prepForNavNodeAdd(childBeingAdded, parent);

			// Dictionary.Add throws if a node with this NodeId is already registered.
			_navHierarchy.NavNodeViewModels.Add(childBeingAdded.NodeId, childBeingAdded);
		}

		#endregion

		#region Helper Methods

		private HashSet<Guid> prepForTopLevelConfigModelDelete(ConfigModel modelBeingDeleted)
		{
			var returnIDs = new HashSet<Guid>();

			// A model that is not among the top-level models holds no slot in any group, so there
			// is nothing to close up.
			if(!_configRepository.WorkingDeviceConfiguration.TopLevelModels.Contains(modelBeingDeleted))
			{
				return returnIDs;
			}

			var orderedConfigModels = getTopLevelConfigModelsInCat(modelBeingDeleted);

			// A null result means the model type belongs to no ordered group. In that case no
			// orders are changed.
			if(orderedConfigModels == null)
			{
				return returnIDs;
			}

			returnIDs = reorderForRemoval(orderedConfigModels, modelBeingDeleted);

			return returnIDs;
		}

		private HashSet<Guid> prepForTopLevelConfigModelAdd(ConfigModel modelBeingAdded)
		{
			var returnIDs = new HashSet<Guid>();

			var orderedConfigModels = getTopLevelConfigModelsInCat(modelBeingAdded);

			if(orderedConfigModels == null)
			{
				return returnIDs;
			}

			returnIDs = reorderForAdd(orderedConfigModels, modelBeingAdded);

			return returnIDs;
		}

		private HashSet<Guid> prepForChildConfigModelDelete(ConfigModel childBeingDeleted, ConfigModel owner)
		{
			var returnIDs = new HashSet<Guid>();

			// get the relationship that has ownership over descendent
			var ownerChildRelationship = owner.Relationships.FirstOrDefault(r => r.Type == RelationshipType.Owner && r.RelatedConfigModel.ID == childBeingDeleted.ID);

			// If the owner has no Owner relationship to this child, nothing is changed, and the
			// child's Owned link is left in place.
			if (ownerChildRelationship == null)
			{
				return returnIDs;
			}

			// get all the relationships that the "parent" table has
			var orderedOwnerChildRelationships = owner.Relationships.Where(r => r.Type == RelationshipType.Owner).Cast<IDisplayOrderedObject>().ToList();

			// update their display orders accordingly
			returnIDs = reorderForRemoval(orderedOwnerChildRelationships, ownerChildRelationship);

			// get the child's back-link to this owner
			var childOwnerRelationship = childBeingDeleted.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel.ID == owner.ID);

			// remove it from the child table
			childBeingDeleted.Relationships.Remove(childOwnerRelationship);
			// The relationship is taken out of the working list only after reorderForRemoval has
			// run. That method uses the relationship's DisplayOrder as the pivot but never changes
			// the relationship itself.
			orderedOwnerChildRelationships.Remove(ownerChildRelationship);

			// create this crazy lookup because if we use the Relationships.Add() instead, we get all kinds of weird errors
			owner.Relationships.RemoveAll(r => r.Type == RelationshipType.Owner);	// don't repeat the adding of the existing ones
			owner.Relationships.AddRange(orderedOwnerChildRelationships.Cast<RelationshipModel>());


			return returnIDs;
		}

		private HashSet<Guid> prepForChildConfigModelAdd(ConfigModel childBeingAdded, ConfigModel owner)
		{
			// get all the relationships that the "parent" table has
			var orderedOwnerChildRelationships = owner.Relationships.Where(r => r.Type == RelationshipType.Owner).Cast<IDisplayOrderedObject>().ToList();

			// create the new ownership relationship
			var ownerChildRelationship = new RelationshipModel(childBeingAdded, RelationshipType.Owner, childBeingAdded.DisplayOrder);

			// update their display orders accordingly
			var returnIDs = reorderForAdd(orderedOwnerChildRelationships, ownerChildRelationship);

			// The new relationship is added after reorderForAdd so that it is not shifted away
			// from its requested slot.
			orderedOwnerChildRelationships.Add(ownerChildRelationship);

			// create this crazy lookup because if we use the Relationships.Add() instead, we get all kinds of weird errors
			owner.Relationships.RemoveAll(r => r.Type == RelationshipType.Owner);	// don't repeat the adding of the existing ones
			owner.Relationships.AddRange(orderedOwnerChildRelationships.Cast<RelationshipModel>());

			// The back-link on the child always gets order 0. Only the owner-side relationship
			// carries the child's position.
			var childOwnershipRelationship = new RelationshipModel(owner, RelationshipType.OwnedBy, 0);
			childBeingAdded.Relationships.Add(childOwnershipRelationship);

            // This call is made after both sides of the relationship exist, so the polled queue
            // order is set with the new owner link in place.
            DeviceConfigurationLoader.SetPolledQueueOrderForNew(childBeingAdded, owner);

			return returnIDs;
		}

		/// <summary>
		/// Determines which subgroup of the same type of top level ConfigModel this one belongs in, thus we need to consider the Samos DerivedInterfaces, DerivedInterfaces, SensorInterfaces and PhysicalDevices separately
		/// If no such subgroup is found, we return null.  Sensor interfaces are the most ugly here, because they can be installed on physical devices, in which case they are grouped by the physical device's selected type ref model.
		/// </summary>
		private List<IDisplayOrderedObject> getTopLevelConfigModelsInCat(ConfigModel topLevelConfigModel)
		{
			if(topLevelConfigModel is SamosDerivedInterfaceModel)
			{
				return getSamosDerivedInterfaces();
			}
			if(topLevelConfigModel is DerivedInterfaceModel)
			{
				return getDerivedInterfaces();
			}
			if(topLevelConfigModel is SensorInterfaceModel)
			{
				return getSensorInterfacesInSubCat(topLevelConfigModel as SensorInterfaceModel);
			}
			if(topLevelConfigModel is PhysicalDeviceModel)
			{
				return getTopLevelPhysicalDevicesInSubCat(topLevelConfigModel as PhysicalDeviceModel);
			}
				
			return null;
		}

		private List<IDisplayOrderedObject> getDerivedInterfaces()
		{
			// don't need to check for manufacturer type because all derived interfaces are the same, so only the cat needs to match
			return _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is DerivedInterfaceModel && !(m is SamosDerivedInterfaceModel)).Cast<IDisplayOrderedObject>().ToList();
		}

		private List<IDisplayOrderedObject> getSamosDerivedInterfaces()
		{
			// don't need to check for manufacturer type because all derived interfaces are the same, so only the cat needs to match
			return _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is SamosDerivedInterfaceModel).Cast<IDisplayOrderedObject>().ToList();
		}

        private List<IDisplayOrderedObject> getSensorInterfacesInSubCat(SensorInterfaceModel sensorInterface)
        {
			var collection = new List<IDisplayOrderedObject>();

			// Uninstalled sensor interfaces, including those that are not installable at all,
			// share a single ordering group.
			if (!(sensorInterface is IInstallableConfigModel && (sensorInterface as IInstallableConfigModel).IsInstalled))
			{
				// first see which top level sensor interfaces are not installed - manufacturer type doesn't matter for these
				collection = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is SensorInterfaceModel && !(m is DerivedInterfaceModel) && (!(m is IInstallableConfigModel) || !(m as IInstallableConfigModel).IsInstalled)).Cast<IDisplayOrderedObject>().ToList();
			}
            else if ((((sensorInterface as IInstallableConfigModel).CurrentlyInstalledModel as PhysicalDeviceModel)?.Type.SelectedRefModel) == null)
            {
                // next, check other sensor interfaces that are installed and the underlying physical device has no selected ref model:
                collection = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is SensorInterfaceModel && m is IInstallableConfigModel && (m as IInstallableConfigModel).IsInstalled && ((((m as IInstallableConfigModel).CurrentlyInstalledModel as PhysicalDeviceModel)?.Type.SelectedRefModel) == null)).Cast<IDisplayOrderedObject>().ToList();
            }
			else
			{
                // The model being worked on is installed on top of a physical device with a selected type reference, 
                //  so to calculate displayOrders, it is necessary to look at the other interfaces installed on top of 
                //  devices that share the same type reference
                // first, get the currently installed physical device's type id
                int typeID = (((((sensorInterface as IInstallableConfigModel).CurrentlyInstalledModel as PhysicalDeviceModel)?.Type.SelectedRefModel) as RefModel)?.ID).GetValueOrDefault(-1);
				
				// next, check other sensor interfaces that are installed and the underlying physical device has the same type ref models:
				collection = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is SensorInterfaceModel && m is IInstallableConfigModel && (m as IInstallableConfigModel).IsInstalled && ((((m as IInstallableConfigModel).CurrentlyInstalledModel as PhysicalDeviceModel)?.Type.SelectedRefModel) as RefModel)?.ID == typeID).Cast<IDisplayOrderedObject>().ToList();
			}
			
			return collection;
        }

		private List<IDisplayOrderedObject> getTopLevelPhysicalDevicesInSubCat(PhysicalDeviceModel topLevelPhysicalDevice)
		{
			// If no device matches, the list stays empty and no other model's order changes.
			var collection = new List<IDisplayOrderedObject>(); // if we aren't able to find a physical device that matches it's collection, we won't change them, so start with nothing inside there

			// First, query for physicals that don't have a Type Ref Model defined
			if (topLevelPhysicalDevice.Type.SelectedRefModel == null)
			{
				collection = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is PhysicalDeviceModel && ((m as PhysicalDeviceModel).Type.SelectedRefModel == null)).Cast<IDisplayOrderedObject>().ToList();
			}
			else // next query for physicals that match this physical's type ref model
			{
				// get the physical device type for knowledge of its category
				int typeID = (topLevelPhysicalDevice.Type.SelectedRefModel as RefModel).ID;

				// Physical devices are grouped by the id of their selected type reference. Devices
				// whose reference is not a RefModel are left out, because the null-conditional
				// yields null.
				collection = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is PhysicalDeviceModel && ((m as PhysicalDeviceModel).Type.SelectedRefModel as RefModel)?.ID == typeID).Cast<IDisplayOrderedObject>().ToList();
			}

			return collection;
		}


		private void prepForNavNodeDelete(NavNodeViewModel childBeingDeleted, NavNodeViewModel parent)
		{
			var childRelationship = parent.ChildNodes.FirstOrDefault(r => r.ChildNodeID == childBeingDeleted.NodeId);

			if (childRelationship == null)
			{
				return;
			}

			var orderedChildRelationships = parent.ChildNodes.Cast<IDisplayOrderedObject>().ToList();
			reorderForRemoval(orderedChildRelationships, childRelationship);

			orderedChildRelationships.Remove(childRelationship);
			// ChildNodes is rebuilt from the working list so that it no longer contains the
			// removed relationship.
			parent.ChildNodes.Clear();
			parent.ChildNodes.AddRange(orderedChildRelationships.Cast<NodeChildRelationship>());
		}
		
		private void prepForNavNodeAdd(NavNodeViewModel childBeingAdded, NavNodeViewModel parent)
		{
			var orderedChildRelationships = parent.ChildNodes.Cast<IDisplayOrderedObject>().ToList();

			var childRelationship = new NodeChildRelationship(childBeingAdded.NodeId, NodeChildRelationshipType.Owner, childBeingAdded.DisplayOrder);
			reorderForAdd(orderedChildRelationships, childRelationship);
			orderedChildRelationships.Add(childRelationship);

			parent.ChildNodes.Clear();
			parent.ChildNodes.AddRange(orderedChildRelationships.Cast<NodeChildRelationship>());
		}
		
		
		private HashSet<Guid> reorderForRemoval(List<IDisplayOrderedObject> orderedCollection, IDisplayOrderedObject modelBeingRemoved)
		{
			var changedConfigModelIDs = new HashSet<Guid>();

			// A null collection or a null item returns an empty set, and no orders are changed.
			if (orderedCollection == null || modelBeingRemoved == null)
			{
				return changedConfigModelIDs;
			}

			// Every item ranked after the removed one moves up one slot, closing the gap. Example:
			// removing order 2 from 0,1,2,3,4 turns 3,4 into 2,3, so the result is 0..3 with no
			// hole. The removed item itself is not touched, since the test is strictly greater
			// than.
			foreach (var configModel in orderedCollection.Where(m => (m.DisplayOrder > modelBeingRemoved.DisplayOrder)))
			{
				configModel.DisplayOrder--;

				if(configModel is ConfigModel)
				{
					var configModelToChange = configModel as ConfigModel;

					_configRepository.EditWorkingConfigModel(configModelToChange);
					changedConfigModelIDs.Add(configModelToChange.ID);
				}
                else if (configModel is RelationshipModel)
                {
                    var configModelRelationship = configModel as RelationshipModel;
                    // A relationship carries its own DisplayOrder, and the related child model
                    // carries one as well. Both were shifted so they stay equal, so the child's
                    // order is decremented here in addition to the relationship's.
                    var configModelToChange = configModelRelationship.RelatedConfigModel as ConfigModel;
                    configModelToChange.DisplayOrder--;

                    _configRepository.EditWorkingConfigModel(configModelToChange);
                    changedConfigModelIDs.Add(configModelToChange.ID);
                }
				else if(configModel is NodeChildRelationship) // when dealing with the NavHierarchy, we don't need to track config models, because they are being handled by the initial move/edit/add of the NavNode Hierarchy itself
				{
					var nodeChildRelationship = configModel as NodeChildRelationship;
					// This indexer throws if the child node id is not in the hierarchy's
					// dictionary. Every node listed in a parent's ChildNodes must therefore also
					// be registered in NavNodeViewModels.
					_navHierarchy.NavNodeViewModels[nodeChildRelationship.ChildNodeID].DisplayOrder--;
				}
			}

			return changedConfigModelIDs;
		}

		/// <summary>
		/// The item being added has to carry its intended DisplayOrder before this method is
		/// called, because that order is the pivot for the shift.
		/// </summary>
		private HashSet<Guid> reorderForAdd(List<IDisplayOrderedObject> orderedCollection, IDisplayOrderedObject modelBeingAdded)
		{
			var changedConfigModelIDs = new HashSet<Guid>();

			if (orderedCollection == null || modelBeingAdded == null)
			{
				return changedConfigModelIDs;
			}

			// Every item at or after the target slot moves down one slot to make room. Example:
			// adding at order 2 into 0..3 turns 2,3 into 3,4. The test is >=, so the item already
			// sitting at the target slot is shifted too.
			foreach (var configModel in orderedCollection.Where(m => (m.DisplayOrder >= modelBeingAdded.DisplayOrder)))
			{
				// The item being added may already be in the collection, as when a top-level model
				// is moved back into its own group. It must keep the order it was given, so it is
				// skipped here.
				if(configModel.Equals(modelBeingAdded))
				{
					continue;
				}

				configModel.DisplayOrder++;

				if (configModel is ConfigModel)
				{
					var configModelToChange = configModel as ConfigModel;

					_configRepository.EditWorkingConfigModel(configModelToChange);
					changedConfigModelIDs.Add(configModelToChange.ID);
				}
                else if (configModel is RelationshipModel)
                {
                    var configModelRelationship = configModel as RelationshipModel;
                    var configModelToChange = configModelRelationship.RelatedConfigModel as ConfigModel;
                    // The related child's own DisplayOrder is kept in step with the relationship's
                    // order, just as on removal.
                    configModelToChange.DisplayOrder++;

                    _configRepository.EditWorkingConfigModel(configModelToChange);
                    changedConfigModelIDs.Add(configModelToChange.ID);
                }
				else if (configModel is NodeChildRelationship) // when dealing with the NavHierarchy, we don't need to track config models, because they are being handled by the initial move/edit/add of the NavNode Hierarchy itself
				{
					var nodeChildRelationship = configModel as NodeChildRelationship;
					_navHierarchy.NavNodeViewModels[nodeChildRelationship.ChildNodeID].DisplayOrder++;
				}
			}

			return changedConfigModelIDs;
		}

		#endregion
	}
}
