using Rennelor.Tools;

namespace CMS
{
	[CMSKey("mailbox_settings")]
	public class MailboxSettings : CMSDataGroup
	{
		/// <summary>
		/// Template of the message a friend receives with gifted energy.
		/// </summary>
		[CMSReference]
		[CMSField("energy_given_template")]
		public MailboxTemplate EnergyGivenTemplate { get; private set; }

		/// <summary>
		/// Template of the message asking a friend for energy.
		/// </summary>
		[CMSReference]
		[CMSField("energy_request_template")]
		public MailboxTemplate EnergyRequestTemplate { get; private set; }

		[CMSField("message_expiry_days")]
		public int MessageExpiryDays { get; private set; }
	}
}
