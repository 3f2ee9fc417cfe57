/*
 * Holds one class's short name, full name, and the lists of method and field descriptions
 * collected for it.
 */
using System.Collections.Generic;

namespace Rennelor.DocUtils
{
	public class ClassDescription 
	{
		public string name;
		public string fullName;
		public List<MethodDescription> methodDescriptions = new List<MethodDescription>(); 
		public List<FieldDescription> fieldDescriptions = new List<FieldDescription>(); 
	}

}
