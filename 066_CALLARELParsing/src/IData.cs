/*
 * Parsed value tagged with its ValueType; IData<T> hides Value with a typed one.
 */
namespace CALLAREL.Parsing
{
	public interface IData
	{
		ValueType ValueType { get; }

		object Value { get; }
	}

	public interface IData<T> : IData
	{
		new T Value { get; }
	}
}
