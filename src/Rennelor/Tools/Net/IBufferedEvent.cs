namespace Rennelor.Tools.Net
{
	/// <summary>
	/// An event kept by an EventBuffer until it is sent; its saved form is written to PlayerPrefs
	/// so it survives a restart.
	/// </summary>
	public interface IBufferedEvent
	{
		object GenerateJsonForSaving();
	}
}
