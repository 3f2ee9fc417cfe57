/*
 * Holds the rub_scene_settings CMS record: the percentage of the image the player must uncover,
 * and the minimum and maximum alpha drain rates per second.
 */
namespace CMS
{
	[Rennelor.Tools.CMSKey("rub_scene_settings")]
	public class RubSceneSettings : Rennelor.Tools.CMSDataGroup 
	{
		[Rennelor.Tools.CMSField("percentage_to_uncover")]
		public int percentageToUncover;
		
		[Rennelor.Tools.CMSField("min_alpha_drain_per_second")]
		public float minAlphaDrainPerSecond;
		
		[Rennelor.Tools.CMSField("max_alpha_drain_per_second")]
		public float maxAlphaDrainPerSecond;
	}
}
