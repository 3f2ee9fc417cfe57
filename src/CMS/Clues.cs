using System.Collections.Generic;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Unicorn;

namespace CMS
{
	/// <summary>
	/// Lookup of clues by id.
	/// </summary>
	public class ClueData : Dictionary<string,Clue>
	{
	}

	[CMSKey("clues")]
	public class Clue : CMSDataGroup
	{
		/// <summary>
		/// Gets the name of the clue.
		/// </summary>
		/// <value>The name.</value>
		[CMSField("name")]
		public string Name { get; private set; }

		/// <summary>
		/// Gets the description of the clue.
		/// </summary>
		/// <value>The description.</value>
		[CMSField("description")]
		public string Description { get; private set; }

		/// <summary>
		/// Gets the sprite id.
		/// </summary>
		/// <value>The sprite identifier.</value>
		[CMSField("sprite_id")]
		public string SpriteId { get; private set; }

		/// <summary>
		/// Gets the sprite identifier for the large version of the sprite.
		/// </summary>
		/// <value>The sprite identifier of the large version of the sprite.</value>
		[CMSField("sprite_id_large")]
		public string SpriteIdLarge { get; private set; }

		/// <summary>
		/// If true, this clue is automatically awarded the first time it is obtained
		/// </summary>
		/// <value>If can autoresolve.</value>
		[CMSDefault(false)]
		[CMSField("autoresolve")]
		public bool Autoresolve { get; private set; }
	}
}
