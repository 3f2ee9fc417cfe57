/*
 * Holds one field's name and the short name of its type.
 */
namespace Rennelor.DocUtils
{
	public class FieldDescription 
	{
		public string name;
		public string typeName;
	}

}
