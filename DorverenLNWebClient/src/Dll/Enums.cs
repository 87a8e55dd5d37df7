/*
 * Container kinds, data types and parameter directions; each enum defaults to its first member.
 */
namespace Dorveren.LN.WebClient.Dll
{
	/*BEGIN-NO-DOC*/
	public enum ContainerType
	{
		EMPTY,
		ELEMENTS
	}
	public enum DataType
	{
		VOID,
		INT,
		BOOLEAN,
		DOUBLE,
		STRING
	}
	public enum ParameterScope
	{
		EMPTY,
		OUT,
		IN,
		INOUT
	}
	/*END-NO-DOC*/
}
