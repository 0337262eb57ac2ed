/*
 * Parameterless marker attribute for properties; it holds no data or behavior.
 */
using System;

namespace CALLAREL.CustomAttributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class IsSamosBreakingAttribute : Attribute
    {
        public IsSamosBreakingAttribute()
        {
            
        }
    }
    
}
