using System.Collections.Generic;

namespace Rennelor.DocUtils
{
	/// <summary>
	/// parameters maps each parameter name to its short type name.
	/// </summary>
	public class MethodDescription 
	{
		public string name;
		public Dictionary<string, string> parameters = new Dictionary<string, string>();
		public string returnType;
	}

}
