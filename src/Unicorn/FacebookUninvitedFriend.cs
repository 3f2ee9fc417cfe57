/*
 * Exposes plain friend data (id, name, portrait) as an IPartner, answering every other member with
 * neutral values: no cooldown, no quest tier, no hints or scores, and the current time as cooldown
 * time.
 */
using System;
using Unicorn;
using CMS;

namespace Unicorn
{
public class FacebookUninvitedFriend : IPartner
{
	public string Id;
	public string Name;
	public string WebPortrait;
	public bool Silhouette;

	public string GetId()
	{
		return Id;
	}

	public string GetName()
	{
		return Name;
	}

	public string GetShortName()
	{
		return Name;
	}

	public float GetCooldownHours()
	{
		return 0f;
	}

	public Quest.QuestTier GetTierForCase(string id)
	{
		return Quest.QuestTier.None;
	}

	public DateTime GetCooldownTime()
	{
		return DateTime.Now;
	}

	public int GetStoredHints()
	{
		return 0;
	}

	/// <summary>
	/// At most one of the two portrait getters returns non-null: silhouette entries get the baked
	/// placeholder, the rest their web portrait.
	/// </summary>
	public string GetBakedPortrait()
	{
		return Silhouette ? "neutral_png" : null;
	}

    public string GetWebPortrait()
    {
        return Silhouette ? null : WebPortrait;
    }

	public int GetScoreForScene(string id)
	{
		return 0;
	}
}
}
