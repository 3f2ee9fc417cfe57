/*
 * A CMS beast attribute, referenced from Beast.Attributes, that holds only a display name.
 */
namespace CMS
{
	using UnityEngine;

	using Rennelor.Tools;

	
	[CMSKey("beast_attributes")]
	public class BeastAttribute : CMSDataGroup
	{
		[CMSField("display_name")]
		public string Name { get; private set; }
	}
}
