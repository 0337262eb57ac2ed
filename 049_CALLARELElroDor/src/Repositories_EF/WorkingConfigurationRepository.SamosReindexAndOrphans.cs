/*
 * Keeps the SAMOS-related derived configuration in the working device configuration consistent
 * after edits. It renumbers the surviving derived datafields within each designator base and
 * renames each one's message and averaging device to match. It also gathers orphaned averaging
 * chains for deletion. The methods share caller-owned lists of added, updated and deleted config
 * models, and they append an item only when it is absent from every list they check. Deletion
 * queues each chain's owning averaging device first, then its derived message, then its datafield.
 */
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.Exceptions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Xml.XPath;


namespace CALLAREL.ElroDor.Repositories_EF
{
    /// <summary>
    /// Repository for a working versions of the database
    /// </summary>
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {
        /// <summary>
        /// Renumbers within each designator base by position. Example: surviving fields of one base
        /// with indexes 0, 2 and 3 get positions 0, 1 and 2. The second and third are renamed to
        /// designators base1 and base2, and a non-vector one becomes SAMOS-Avg-{base}1-VALUE with
        /// matching -MSG and -Device names. Fields whose index already equals their position are
        /// left untouched.
        /// </summary>
        private void reindexSamosConfigs(ref List<ConfigModel> updatedSamos, ref List<ConfigModel> addedSamos, ref List<ConfigModel> deletedSamos)
        {
            var allSamos = getSamosDerivedDatafields(WorkingDeviceConfiguration.ConfigModels.Values.Where(cm => cm is SamosDerivedInterfaceModel).Cast<SamosDerivedInterfaceModel>().ToList(), false).Cast<DerivedDataFieldDefModel>();

            // Lambdas cannot capture ref parameters, so the deleted list is copied into a local
            // for the ID lookup below.
            var deleted = deletedSamos;
            var deletedFields = allSamos.Where(f => deleted.Any(d => d.ID == f.ID)).ToList();
            // Deleted fields are removed before numbering so they do not occupy a position, and
            // the sort makes positions follow the stored index order.
            var nonDeleted = allSamos.Except(deletedFields).OrderBy(o => o.SamosDesginatorBase).ThenBy(t => t.SamosDesignatorIndex).ToList();

            var groups = nonDeleted.GroupBy(g => g.SamosDesginatorBase).ToList();
            foreach (var group in groups)
            {
                // Position counter, restarted for each base; it advances for every field, whether
                // renamed or not.
                var i = 0;
                foreach (var dado in group)
                {
                    if (dado.SamosDesignatorIndex != i)
                    {
                        if (dado.Relationships.Any(r => r.Type == RelationshipType.OwnedBy))
                        {
                            var childMsg = dado.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel;

                            // Renaming takes place only when the field's message is a derived
                            // message, and that message is owned by an averaging device. Any other
                            // chain is skipped without error, and its index stays unchanged.
                            if (childMsg is DerivedMessageDefModel dmdm && dmdm.Relationships.Any(r => r.Type == RelationshipType.OwnedBy)
                                && dmdm.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel is SamosDerivedInterfaceModel sdim)
                            {
                                var omsg = childMsg as DerivedMessageDefModel;
                                var device = sdim as SamosDerivedInterfaceModel;
                                // The VectorAvg label is kept only when the current display name
                                // already contains it; otherwise the chain is labelled Avg.
                                var type = "VectorAvg";
                                if (!dado.DisplayName.Contains(type))
                                {
                                    type = "Avg";
                                }
                                // Only the designator string and the names change here;
                                // SamosDesignatorIndex itself is not written.
                                dado.SamosDesignator = $"{dado.SamosDesginatorBase}{i}";
                                dado.DisplayName = $"SAMOS-{type}-{dado.SamosDesignator}-VALUE";
                                // The calculation result name is kept identical to the field's
                                // display name.
                                dado.CalcResultName = dado.DisplayName;

                                omsg.DisplayName = $"SAMOS-{type}-{dado.SamosDesignator}-MSG";

                                device.DisplayName = $"SAMOS-{type}-{dado.SamosDesignator}-Device";

                                // Items already added or deleted are not also reported as updated,
                                // and these checks keep the update list free of duplicates.
                                if (!addedSamos.Contains(device) && !updatedSamos.Contains(device) && ! deletedSamos.Contains(device))
                                {
                                    updatedSamos.Add(device);
                                }

                                if (!addedSamos.Contains(omsg) && !updatedSamos.Contains(omsg) && !deletedSamos.Contains(omsg))
                                {
                                    updatedSamos.Add(omsg);
                                }

                                if (!addedSamos.Contains(dado) && !updatedSamos.Contains(dado)  && !deletedSamos.Contains(dado))
                                {
                                    updatedSamos.Add(dado);
                                }
                            }
                        }
                        
                    }
                    i++;
                }
              
            }
        


        }

        /// <summary>
        /// Normalizes hyphens and spaces to underscores, splits both names into tokens, and reports
        /// a match when exactly one distinct token of the first name is absent from the second.
        /// Example: Wind_Speed_1 against Wind-Dir 1 leaves only Speed, so the result is true.
        /// Except compares distinct tokens, so a repeated token counts once.
        /// </summary>
        private bool nameMatch(string speed, string direction)
        {
            speed = speed.Replace("-", "_");
            speed = speed.Replace(" ", "_");
            var start = speed.Split('_');
            direction = direction.Replace("-", "_");
            direction = direction.Replace(" ", "_");
            var end = direction.Split('_');

            return start.Except(end).ToList().Count() == 1;
        }

        private void deleteOrphanedSamosVectorAverage(ref List<SamosDerivedInterfaceModel> samosInterfaces, ref List<ConfigModel> deletedSamos)
        {
            // Both flags are passed as true here, whereas the non-vector path passes true and then
            // false.
            var samosDatafields = getOrphanedDerivedDatafieldsUsedInSamos(samosInterfaces, true, true).ToList().Where(df => df is DerivedDataFieldDefModel ).ToList();

            var samosMsgs = samosDatafields.Where(sd => WorkingDeviceConfiguration.ConfigModels.ContainsKey(sd.MessageDefId)).Select(df => WorkingDeviceConfiguration.ConfigModels[df.MessageDefId]).Cast<DerivedMessageDefModel>().ToList().Where(dm => dm.CalculationFunctionCategoryId == 2).ToList();

            var dfs = new List<DerivedDataFieldDefModel>();
            // Only fields that IsSamos accepts are removed, and those orphaned fields themselves
            // go to the deleted list.
            dfs = samosDatafields.Where(df => IsSamos(df)).Cast<DerivedDataFieldDefModel>().ToList();

            var samosCalcs = dfs.Where(s => WorkingDeviceConfiguration.ConfigModels.ContainsKey(s.MessageDefId)).Select(df => WorkingDeviceConfiguration.ConfigModels[df.MessageDefId]).ToList().Distinct();
            // First throws InvalidOperationException if a message has no OwnedBy relationship. The
            // owning devices are queued before their messages and fields.
            foreach (var cs in samosCalcs.Select(msg => msg.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as SamosDerivedInterfaceModel).Distinct())
            {
                if (!deletedSamos.Contains(cs))
                {
                    deletedSamos.Add(cs);
                }
            }
            foreach (var ss in samosCalcs)
            {
                if (!deletedSamos.Contains(ss))
                {
                    deletedSamos.Add(ss);
                }
            }
          
            // Fields are appended last, after their devices and messages.
            foreach (var cs in dfs)
            {
                if (!deletedSamos.Contains(cs))
                {
                    deletedSamos.Add(cs);
                }
            }
          


        }

        private List<ConfigModel> deleteOrphanedSamosObjects(ref List<SamosDerivedInterfaceModel> samosInterfaces, ref List<ConfigModel> deletedSamos, bool isVector = false)
        {
            var toDel = WorkingDeviceConfiguration.DeletedConfigModels.Values.ToList();

            // Unlike the vector variant, this method does not delete the orphaned fields
            // themselves. It deletes the first calculation-result field of the message that lists
            // each orphaned field.
            var orphanedFields = getOrphanedDerivedDatafieldsUsedInSamos(samosInterfaces, true, false);
            var samosDatafields = orphanedFields.Where(df=> df is DerivedDataFieldDefModel).ToList();
            var samosMsgs = samosDatafields.Where(sd => WorkingDeviceConfiguration.ConfigModels.ContainsKey(sd.MessageDefId)).Select(df => WorkingDeviceConfiguration.ConfigModels[df.MessageDefId]).Cast<DerivedMessageDefModel>().ToList();
            // isVector chooses the message set: category 2 messages for vector averaging, and all
            // other categories otherwise.
            if (!isVector)
            {
                samosMsgs = samosMsgs.Where(dm => dm.CalculationFunctionCategoryId != 2).ToList();
            }
            else
            {
                samosMsgs = samosMsgs.Where(dm => dm.CalculationFunctionCategoryId == 2).ToList();
            }
            var dfs = new List<DerivedDataFieldDefModel>();
            // First throws InvalidOperationException when no filtered message holds an orphaned
            // field, so every orphaned field must belong to a message of the chosen category.
            dfs = orphanedFields.Select(rdf => samosMsgs.First(m => m.DataFieldDefinitions.Any(d => d.ID == rdf.ID)).CalcResultDataFieldDefs.First()).ToList();
            // The indexed lookup has no ContainsKey check, so it throws KeyNotFoundException if a
            // result field's message is missing from the configuration.
            var samosCalcs = dfs.Select(df => WorkingDeviceConfiguration.ConfigModels[df.MessageDefId]).ToList().Distinct();
            foreach (var cs in samosCalcs.Select(msg => msg.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as SamosDerivedInterfaceModel).Distinct())
            {
                if (!deletedSamos.Contains(cs))
                {
                    deletedSamos.Add(cs);
                }
            }
            foreach (var ss in samosCalcs)
            {
                if (!deletedSamos.Contains(ss))
                {
                    deletedSamos.Add(ss);
                }
            }
            foreach (var cs in dfs)
            {
                if (!deletedSamos.Contains(cs))
                {
                    deletedSamos.Add(cs);
                }
            }


            // Returns the same list that was passed in, now extended, so a call site can use
            // either the return value or the ref argument.
            return deletedSamos;

        }

    }
}
