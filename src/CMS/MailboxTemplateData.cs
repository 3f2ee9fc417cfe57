using System.Collections.Generic;
using Rennelor.Tools;
using Unicorn.Gateway.Api.Dto;

namespace CMS
{
	public class MailboxTemplateData : Dictionary<string, MailboxTemplate>
	{
	}

	/// <summary>
	/// The text of a mailbox message kind; a message names its template by id. Body is null for
	/// messages shown without a long text.
	/// </summary>
	[CMSKey("mailbox_templates")]
	public class MailboxTemplate : CMSDataGroup
	{
		[CMSField("message_type")]
		public MailboxMessageType Type { get; private set; }

		[CMSField("subject")]
		public string Subject { get; private set; }

		[CMSDefault(null)]
		[CMSField("body")]
		public string Body { get; private set; }
	}
}
