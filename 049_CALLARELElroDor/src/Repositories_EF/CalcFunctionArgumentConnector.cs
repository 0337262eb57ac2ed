/*
 * Carries one calculation function argument as a plain record of internal auto-properties, linking
 * it to a message definition and a function parameter, with no validation or other behavior.
 */
using NLog.Fluent;
using CALLAREL.LORRAZO.DAL;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.WindowsRuntime;

namespace CALLAREL.ElroDor.Repositories_EF
{
    class CalcFunctionArgumentConnector
    {

        internal Guid CalcFunctionArgumentID
        {
            get;
            set;
        }


        internal Guid MessageDefinitionID
        {
            get;
            set;
        }


        internal int FunctionParameterID
        {
            get;
            set;
        }

        /// <summary>
        /// Kept as text, and null until assigned.
        /// </summary>
        internal String ArgumentValue
        {
            get;
            set;
        }

        internal int UnitsID
        {
            get;
            set;
        }

    }
}
