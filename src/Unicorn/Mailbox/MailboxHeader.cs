/*
 * Fills a mailbox message header with the sender's portrait, name and subject. Init picks where
 * the portrait comes from. When it is a pending web download, both portraits stay hidden until
 * Update puts in the texture once the download has finished.
 */
using TMPro;
using UnityEngine;

namespace Unicorn.Mailbox
{
	internal class MailboxHeader : MonoBehaviour
	{
		[SerializeField] private tk2dBaseSprite SenderPortrait;
		[SerializeField] private Renderer FacebookPortrait;

		[SerializeField] private TextMeshPro SenderName;
		[SerializeField] private TextMeshPro SenderSubject;

		private WWW _www;

		public void Init(Gateway.Api.Dto.MailboxMessage message, CMS.MailboxTemplate template)
		{
			MailboxUtils.MessageVisuals messageVisuals = MailboxUtils.GetMessageVisuals(message);
			_www = null;

			// Cases are checked in order: a pending download, then a ready texture, then the
			// default sprite portrait.
			if (messageVisuals.www != null)
			{
				_www = messageVisuals.www;
				FacebookPortrait.gameObject.SetActive(false);
				SenderPortrait.gameObject.SetActive(false);
			}
			else if (messageVisuals.Portrait != null)
			{
				FacebookPortrait.material.mainTexture = messageVisuals.Portrait;
				FacebookPortrait.gameObject.SetActive(true);
				SenderPortrait.gameObject.SetActive(false);
			}
			else
			{
				SenderPortrait.gameObject.SetActive(true);
				FacebookPortrait.gameObject.SetActive(false);
			}

			Localisation.Localiser.ReassignMeshMaterial(SenderName);
			SenderName.text = messageVisuals.Name;

			if (template != null)
			{
				Localisation.Localiser.ReassignMeshMaterial(SenderSubject);
				SenderSubject.text = template.Subject;
			}
			else
			{
				// Without a template the subject is cleared, so text from an earlier message does
				// not remain.
				SenderSubject.text = string.Empty;
			}
		}

		private void Update()
		{
			if (_www != null && _www.isDone)
			{
				Texture2D tex = _www.texture;
				// A finished download whose texture is 8 pixels wide leaves both portraits hidden.
				// _www is cleared either way, so the texture is read only once.
				if (tex.width != 8)
				{
					FacebookPortrait.material.mainTexture = tex;
					FacebookPortrait.gameObject.SetActive(true);
				}
				_www = null;
			}
		}
	}
}
