using System;
using Rennelor.Tools;
using UnityEngine;

namespace CMS
{
	[CMSKey("misc_settings")]
	public class MiscSettings : CMSDataGroup
	{
		/// <summary>
		/// Wrong strokes allowed while tracing a spell.
		/// </summary>
		[CMSField("spell_trace_mistakes")]
		public int SpellTraceMistakes { get; private set; }

		/// <summary>
		/// Seconds of no progress before spell tracing gives up.
		/// </summary>
		[CMSField("spell_trace_wait")]
		public float SpellTraceWait { get; private set; }

		/// <summary>
		/// Seconds the spell takes to trace itself.
		/// </summary>
		[CMSField("spell_trace_auto_speed")]
		public float SpellTraceAutoSpeed { get; private set; }

		/// <summary>
		/// A pause at least this long restarts the game.
		/// </summary>
		[CMSField("app_pause_timeout_minutes")]
		public int AppPauseTimeOutMinutes { get; private set; }

		/// <summary>
		/// Seconds to wait for a manual achievements sign-in; 0 or less waits without limit.
		/// </summary>
		[CMSField("achievements_manual_timeout")]
		public float AchievementsManualTimeout { get; private set; }

		/// <summary>
		/// Start of the starter pack offer for cases begun before their start time was recorded.
		/// </summary>
		[CMSField("starter_pack_starts_from")]
		public DateTime StarterPackStartsFrom { get; private set; }

		[CMSField("age_default")]
		public int AgeDefault { get; private set; }

		[CMSDefault(null)]
		[CMSField("age_by_locale")]
		public LocaleAge[] AgeByLocale { get; private set; }

		/// <summary>
		/// Devices with less memory (MB) than this run with reduced effects.
		/// </summary>
		[CMSField("low_end_device_memory_mb")]
		public int LowEndDeviceMemoryMb { get; private set; }
	}

	/// <summary>
	/// The minimum age for players whose locale matches LocaleId.
	/// </summary>
	public class LocaleAge : CMSDataCollection
	{
		[CMSField("locale_id")]
		public string LocaleId { get; private set; }

		[CMSField("age")]
		public int Age { get; private set; }
	}

	public static class MiscSettingsUtils
	{
		public static bool IsLowEndDevice(MiscSettings settings)
		{
			return SystemInfo.systemMemorySize < settings.LowEndDeviceMemoryMb;
		}
	}
}
