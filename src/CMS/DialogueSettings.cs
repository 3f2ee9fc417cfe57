using UnityEngine;
using Rennelor;
using Rennelor.Tools;

namespace CMS
{
	/// <summary>
	/// Global dialogue pacing; TextSpeed is a multiplier, e.g. 2.0 shows text twice as fast.
	/// </summary>
	[CMSKey("dialogue_settings")]
	public class DialogueSettings : CMSDataGroup 
	{
		/// <summary>
		/// Gets the speed at which dialogue goes by. A value of 1 is normal speed, 0.5 is half the speed, 2.0 is double the speed.
		/// </summary>
		/// <value>The text speed.</value>
		[CMSField("text_speed")] 
		public float TextSpeed { get; private set; }

		/// <summary>
		/// Gets the number of seconds that get added to a dialogue entry before the user sees the tap for more prompt.
		/// </summary>
		/// <value>The tap prompt delay.</value>
		[CMSField("tap_prompt_delay")] 
		public float TapPromptDelay { get; private set; }
	}
}
