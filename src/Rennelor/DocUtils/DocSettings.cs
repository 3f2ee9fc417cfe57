/*
 * Names the namespace substring to document and the file path the generated Markdown is written
 * to.
 */
namespace Rennelor.DocUtils
{
	public class DocSettings 
	{
		public string nameSpace;
		public string fileName;
	}

}
