/*
 * Maps CMS ids to beast attributes so they can be looked up by key.
 */
using System.Collections.Generic;
using UnityEngine;

using Rennelor.Tools;

namespace CMS
{
	public class BeastAttributeData : Dictionary<string, BeastAttribute>
	{
		
	}
}
