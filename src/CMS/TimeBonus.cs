/*
 * One time-bonus level: the points awarded when the time taken is at most the given number of
 * seconds per item.
 */
namespace CMS
{
	public class TimeBonus : Rennelor.Tools.CMSDataCollection 
	{
		[Rennelor.Tools.CMSField("up_to_seconds_per_item")]
		public float UpToSeconds { get; private set; }

		[Rennelor.Tools.CMSField("points")]
		public int Points { get; private set; }
	}
}
