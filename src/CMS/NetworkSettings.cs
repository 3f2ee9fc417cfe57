using Rennelor.Tools;

namespace CMS
{
	/// <summary>
	/// Timeouts and retry limits for requests to the game server.
	/// </summary>
	[CMSKey("network_settings")]
	public class NetworkSettings : CMSDataGroup
	{
		[CMSField("timeout_ms")]
		public int TimeOutMs { get; private set; }

		/// <summary>
		/// Added to a request's timeout after each transient failure.
		/// </summary>
		[CMSField("timeout_fail_increase_ms")]
		public int TimeOutFailIncreaseMs { get; private set; }

		[CMSField("retry_base_ms")]
		public int RetryBaseMs { get; private set; }

		[CMSField("automatic_retry_count")]
		public int AutomaticRetryCount { get; private set; }

		[CMSField("max_retry_count")]
		public int MaxRetryCount { get; private set; }

		[CMSField("automatic_retry_count_offline")]
		public int AutomaticRetryCountOffline { get; private set; }

		[CMSField("max_retry_count_offline")]
		public int MaxRetryCountOffline { get; private set; }
	}
}
