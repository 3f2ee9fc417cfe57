/*
 * Holds a float, an int and a string value for a trigger, the string starting empty.
 */
namespace tk2dDDLNS
{
	public class TriggerDefinition
	{
		public float _floatValue;
		public int _intValue;
		public string _stringValue = string.Empty;
	}
}
