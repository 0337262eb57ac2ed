/*
 * Parsers keyed by a category string; the generic variant hides Parse with new to return concrete
 * T.
 */
using System;

namespace CALLAREL.Parsing
{
	public interface ICategoryDataParser
	{
		string Category { get; }
		ValueType ValueType { get; }

		IData Parse(string value);
		bool TryParse(string value, out IData data);
	}

	public interface ICategoryDataParser<T> : ICategoryDataParser where T : IData
	{
		new T Parse(string value);
	}
}
