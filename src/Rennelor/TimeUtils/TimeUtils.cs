using System;
using Rennelor.Library;

namespace Rennelor.TimeUtils
{
	[LibraryInfo("TimeUtils", 1f, "Unicorn", "QZ")]
	public class TimeUtils
	{
		public const int kSecondsInMinute = 60;
		public const int kSecondsInHour = 3600;
		public const int kSecondsInDay = 86400;

		public TimeUtils() {}

		/// <summary>
		/// Gets the current UNIX timestamp in seconds since epoch.
		/// </summary>
		/// <returns>The current UNIX timestamp in seconds.</returns>
		public static Int64 GetUnixTimestamp()
		{
			// Whole seconds since the Unix epoch, with the fraction truncated. Subtract ignores
			// DateTime Kind, so the unspecified epoch works against UtcNow.
			return (Int64)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
		}
	}
}
