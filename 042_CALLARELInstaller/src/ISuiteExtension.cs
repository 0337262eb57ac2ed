/*
 * COM interface through which custom actions read attributes and properties, set properties, log
 * messages, and format or resolve strings from the installer host.
 */
using System;
using System.Runtime.InteropServices;

namespace CALLAREL.Installer
{
	[Guid("BAFAEAED-08C6-4679-B94E-487A4D89DE63")]
	[TypeLibType((short)0x10C0)]
	public interface ISuiteExtension
	{
		[DispId(1)]
		string get_Attribute(string bstrName);

		[DispId(2)]
		void LogInfo(string bstr);

		[DispId(3)]
		string get_Property(string bstrName);

		/// <summary>
		/// Shares DispId 3 with get_Property because COM gives a property's getter and setter one
		/// dispatch ID.
		/// </summary>
		[DispId(3)]
		void set_Property(string bstrName, string bstrValue);

		[DispId(4)]
		string FormatProperty(string bstrValue);

		[DispId(5)]
		string ResolveString(string bstrStringId);
	}
}
