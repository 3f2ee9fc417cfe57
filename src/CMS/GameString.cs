/*
 * Declares CMS text entries under game_strings, each holding one text field, plus a string-keyed
 * dictionary of such entries.
 */
using Rennelor;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Rennelor.Tools;
using CMS;

namespace CMS {
	public class GameStringData : Dictionary<string, GameString>
	{

	}
	[CMSKey("game_strings")]
	public class GameString : CMSDataGroup
	{		
		[CMSField("text")]
		public string Text { get; private set; }
	}
}
