/*
 * Read-only view of a partner: identity, names, cooldown, stored hints, portraits, per-scene
 * scores and per-case quest tiers.
 */
using System;

using CMS;
using static CMS.Quest;

public interface IPartner
{
	string GetId();
	string GetName();
	string GetShortName();
	float GetCooldownHours();
	DateTime GetCooldownTime();
	int GetStoredHints();
	string GetBakedPortrait();
	string GetWebPortrait();
	int GetScoreForScene(string id);
	QuestTier GetTierForCase(string id);
}
