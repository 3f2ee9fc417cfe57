/*
 * Shows either one accept or decline button, or an accept and decline pair, for a mailbox message,
 * and forwards clicks to the callbacks of the current setup. Awake sends all four buttons to one
 * click handler. Each Show call first hides every button, then stores its callbacks and shows only
 * the buttons it sets up.
 */
using System;
using Unicorn.UI;
using UnityEngine;

namespace Unicorn.Mailbox
{
	internal class MailboxButtons : MonoBehaviour
	{
		public enum Mode
		{
			None = -1,
			SingleButton,
			DualButton
		}

		public enum Style
		{
			None = -1,
			Accept,
			Decline
		}

		public struct ButtonConfig
		{
			public string Label;
			public bool Active;
			public Action OnClick;
		}

		[SerializeField]private Button SingleAccept;
		[SerializeField]private Button SingleDecline;
		[SerializeField]private Button DoubleAccept;
		[SerializeField]private Button DoubleDecline;

		private Mode _currentMode;
		private Style _currentStyle;

		private Action _onAccept;
		private Action _onDecline;

		private void Awake()
		{
			SingleAccept.SetAction(OnClick);
			SingleDecline.SetAction(OnClick);
			DoubleAccept.SetAction(OnClick);
			DoubleDecline.SetAction(OnClick);

			Reset();
		}

		/// <summary>
		/// Routes by which button was clicked, so the single and paired accept buttons share
		/// _onAccept. A null callback makes the click do nothing.
		/// </summary>
		private void OnClick(Button button)
		{
			if (button == SingleAccept || button == DoubleAccept)
			{
				if (_onAccept != null)
				{
					_onAccept();
				}
			}
			else if (button == SingleDecline || button == DoubleDecline)
			{
				if (_onDecline != null)
				{
					_onDecline();
				}
			}
		}

		/// <summary>
		/// The unused side's callback is set to null so a handler from an earlier call can't fire.
		/// A style other than Accept or Decline, including None, throws after all buttons are
		/// already hidden.
		/// </summary>
		public void ShowSingle(ButtonConfig config, Style style)
		{
			Reset();

			Button button = null;

			switch (style)
			{
				case Style.Accept:
					_onAccept = config.OnClick;
					_onDecline = null;
					button = SingleAccept;
					break;
				case Style.Decline:
					_onDecline = config.OnClick;
					_onAccept = null;
					button = SingleDecline;
					break;
				default:
					throw new Exception("Unhandled style: " + style);
			}

			InitButton(button, config);
		}

		public void ShowDouble(ButtonConfig configAccept, ButtonConfig configDecline)
		{
			Reset();

			_onAccept = configAccept.OnClick;
			InitButton(DoubleAccept, configAccept);

			_onDecline = configDecline.OnClick;
			InitButton(DoubleDecline, configDecline);
		}

		private void InitButton(Button button, ButtonConfig config)
		{
			// config.Active goes to the button's own SetActive. This is separate from its
			// GameObject, which is always shown here.
			button.LabelText = config.Label;
			button.SetActive(config.Active);
			button.gameObject.SetActive(true);
		}

		private void Reset()
		{
			SingleAccept.gameObject.SetActive(false);
			SingleDecline.gameObject.SetActive(false);
			DoubleAccept.gameObject.SetActive(false);
			DoubleDecline.gameObject.SetActive(false);
		}
	}
}
