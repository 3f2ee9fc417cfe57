namespace CMS
{
	/// <summary>
	/// What the player paid to open a dialogue.
	/// </summary>
	public enum DialogueCostType
	{
		Free,
		Stars,
		Energy
	}
}
