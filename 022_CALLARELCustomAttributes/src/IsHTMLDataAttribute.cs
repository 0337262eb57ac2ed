/*
 * Marks a property with a display name that defaults to the decorated property's name through
 * CallerMemberName; the getter passes a stored name through InsertBetweenCaps with "-" and true,
 * and a null name stays null.
 */
using System;
using System.Runtime.CompilerServices;
using RENVARIA.Common.Extensions;

namespace CALLAREL.CustomAttributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class IsHTMLDataAttribute : Attribute
    {
        string _dataDisplayName;

        public string DataDisplayName
        {
            get
            {
                if (_dataDisplayName != null)
                    return _dataDisplayName.InsertBetweenCaps("-", true);

                return null;
            }
            set { _dataDisplayName = value; }
        }

        public IsHTMLDataAttribute([CallerMemberName] string name = null)
        {
            _dataDisplayName = name;
        }
    }
}
