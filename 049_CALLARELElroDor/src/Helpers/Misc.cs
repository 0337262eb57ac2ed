using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;

namespace CALLAREL.ElroDor.Helpers
{
    /// <summary>
    /// Two label extenders are equal when they have the same message definition and the same field
    /// position; other fields are ignored.
    /// </summary>
    public class LabelExtenderEqualityComparer : IEqualityComparer<label_extender>
    {
        public bool Equals(label_extender ext1, label_extender ext2)
        {
            if (Object.ReferenceEquals(ext1, ext2))
            {
                return true;
            }
            if (Object.ReferenceEquals(ext1, null) || Object.ReferenceEquals(ext2, null))
            {
                return false;
            }
            return ext1.message_definition_id == ext2.message_definition_id
                && ext1.field_position == ext2.field_position;
        }

        public int GetHashCode(label_extender ext)
        {
            if (Object.ReferenceEquals(ext, null))
            {
                return 0;
            }
            //xor the two hash codes together
            int hashPositionNo = ext.message_definition_id.GetHashCode();
            int hashVendor = ext.field_position.GetHashCode();
            // With XOR, swapped values give the same hash, for example (3,5) and (5,3). This only
            // causes collisions, not wrong equality results.
            return hashPositionNo ^ hashVendor;
        }
    }

    /// <summary>
    /// These comparers defer to the type's own Equals and GetHashCode overrides. A null first
    /// argument to Equals, or a null passed to GetHashCode, throws a NullReferenceException, unlike
    /// the label extender comparer above.
    /// </summary>
    public class RelationshipModelEqualityComparer : IEqualityComparer<RelationshipModel>
    {
        public bool Equals(RelationshipModel rel1, RelationshipModel rel2)
        {
            return rel1.Equals(rel2);
        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.
        public int GetHashCode(RelationshipModel rel)
        {
            return rel.GetHashCode();
        }
    }

    public class PhysicalDeviceCalibrationModelEqualityComparer : IEqualityComparer<PhysicalDeviceCalibrationModel>
    {
        public bool Equals(PhysicalDeviceCalibrationModel cal1, PhysicalDeviceCalibrationModel cal2)
        {
            return cal1.Equals(cal2);
        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.
        public int GetHashCode(PhysicalDeviceCalibrationModel cal)
        {
            return cal.GetHashCode();
        }
    }

    public class PhysicalDeviceTestModelEqualityComparer : IEqualityComparer<PhysicalDeviceTestModel>
    {
        public bool Equals(PhysicalDeviceTestModel targ1, PhysicalDeviceTestModel targ2)
        {
            return targ1.Equals(targ2);
        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.
        public int GetHashCode(PhysicalDeviceTestModel targ)
        {
            return targ.GetHashCode();
        }
    }

    public class CodeTranslationModelEqualityComparer : IEqualityComparer<DelimitedDataFieldCodeTranslationModel>
    {
        public bool Equals(DelimitedDataFieldCodeTranslationModel t1, DelimitedDataFieldCodeTranslationModel t2)
        {
            return t1.Equals(t2);
        }

        public int GetHashCode(DelimitedDataFieldCodeTranslationModel t)
        {
            return t.GetHashCode();
        }
    }

}
