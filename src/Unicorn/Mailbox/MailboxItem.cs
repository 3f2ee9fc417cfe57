/*
 * Displays one mailbox row: sender portrait and name, a subject line, and one action button whose
 * label, icon and release handler depend on the message. Init with a message picks the portrait
 * the same way as the header, then lets SetupButton choose a gift, view or accept button. The
 * text-only Init hides the sender and shows an accept button. Update finishes any pending portrait
 * download.
 */
using UnityEngine;
using Unicorn.Gateway.Api.Dto;
using TMPro;
using System;
using Rennelor.Tools.Extensions;

namespace Unicorn.Mailbox
{
	public class MailboxItem : MonoBehaviour
	{
		/// <summary>
		/// Subject height used by the text-only Init, where no sender name is shown. The message
		/// Init instead restores the height captured in Awake.
		/// </summary>
		private const float _subjectTextNoSenderLocalY = 1.58f;

		public enum ButtonStyle
		{
			Normal = 0,
			Disabled = 1
		}

		[SerializeField] private tk2dBaseSprite SenderPortrait;
		[SerializeField] private Renderer FacebookPortrait;

		[SerializeField] private TextMeshPro SenderName;
		[SerializeField] private TextMeshPro Subject;

		[SerializeField] private tk2dUIItem Button;
		[SerializeField] private TextMeshPro ButtonLabel;
		[SerializeField] private tk2dBaseSprite ButtonBackground;

		[SerializeField] private tk2dSpriteCollectionData PotionSprites;
		[SerializeField] private tk2dBaseSprite FacebookIcon;

		private Callbacks _callbacks;

		private Bounds _textBounds;
		private float _subjectTextOriginalLocalY;

		private WWW _www;
		/// <summary>
		/// Icon sprite created by GetIcon. The message Init destroys it before it can build
		/// another.
		/// </summary>
		private tk2dBaseSprite _icon;
		/// <summary>
		/// Kept so the handler added to Button.OnRelease can later be removed before a new one is
		/// added.
		/// </summary>
		private Action _onRelease;


		public MailboxMessage Message { get; private set; }

		public struct Callbacks
		{
			public Action<MailboxMessage> _onView;
			/// <summary>
			/// Either delegate may be null. The button handlers check for null before calling and
			/// pass the row's Message.
			/// </summary>
			public Action<MailboxMessage> _onAccept;
		}

		public void Init(MailboxMessage message, Callbacks callbacks)
		{
			Message = message;
			_callbacks = callbacks;

			FacebookIcon.gameObject.SetActive(false);
			if (_icon != null)
			{
				Destroy(_icon.gameObject);
				_icon = null;
			}
			// The label starts at local X 0 on each message Init.
			ButtonLabel.transform.localPosition = ButtonLabel.transform.localPosition.WithX(0f);

			CMS.MailboxTemplate template = MailboxUtils.GetTemplate(message);

			MailboxUtils.MessageVisuals messageVisuals = MailboxUtils.GetMessageVisuals(message);
			Localisation.Localiser.ReassignMeshMaterial(SenderName);
			SenderName.text = messageVisuals.Name;

			// Restores the subject height that the text-only Init may have changed to 1.58.
			Subject.transform.localPosition = Subject.transform.localPosition.WithY(_subjectTextOriginalLocalY);

			_www = null;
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

			if (template != null)
			{
				Localisation.Localiser.ReassignMeshMaterial(Subject);
				Subject.text = template.Subject;
			}
			else
			{
				Subject.text = string.Empty;
			}

			SetupButton(template);
		}

		public void Init(string text, string buttonText, MailboxItem.Callbacks callbacks, bool showFacebookIcon = false)
		{
			_callbacks = callbacks;

			SenderName.text = string.Empty;
			FacebookPortrait.gameObject.SetActive(false);
			SenderPortrait.gameObject.SetActive(false);

			Localisation.Localiser.ReassignMeshMaterial(Subject);
			Subject.text = text;

			// With no sender shown, the subject moves to the fixed height.
			Subject.transform.localPosition = Subject.transform.localPosition.WithY(_subjectTextNoSenderLocalY);

			InitAcceptButton(buttonText);

			FacebookIcon.gameObject.SetActive(showFacebookIcon);
		}

		private void Awake()
		{
			// Captures the subject height set in the prefab before any Init moves it. The message
			// Init relies on this value.
			_subjectTextOriginalLocalY = Subject.transform.localPosition.y;
		}

		private void Update()
		{
			if (_www != null && _www.isDone)
			{
				Texture2D tex = _www.texture;
				// As in the header, a texture 8 pixels wide leaves the portrait hidden, and _www
				// is cleared either way.
				if (tex.width != 8)
				{
					FacebookPortrait.material.mainTexture = tex;
					FacebookPortrait.gameObject.SetActive(true);
				}
				_www = null;
			}
		}

		/// <summary>
		/// Chooses the button in order. No template gives "accept". A non-empty Body gives "view".
		/// Gift or Community types give the gift button. Request gives accept labelled "send".
		/// </summary>
		private void SetupButton(CMS.MailboxTemplate template)
		{
			if (template == null)
			{
				InitAcceptButton(Localisation.Localiser.Localise("accept"));
			}
			else if (!string.IsNullOrEmpty(template.Body))
			{
				InitViewButton();
			}
			else
			{
				switch (template.Type)
				{
					case MailboxMessageType.Gift:
					case MailboxMessageType.Community:
						InitGiftButton();
						break;

					case MailboxMessageType.Request:
						InitAcceptButton(Localisation.Localiser.Localise("send"));
						break;

					default:
						// For any other type, a gift attached to the message still gets the gift
						// button; otherwise the accept button is used.
						if (Message.Gift != null)
						{
							InitGiftButton();
						}
						else
						{
							InitAcceptButton(Localisation.Localiser.Localise("accept"));
						}
						break;
				}
			}
		}

		private void InitGiftButton()
		{
			// The quantity is formatted with group separators for the current culture, e.g. 1500
			// shows as 1,500 in an English culture.
			ButtonLabel.text = Message.Gift.Quantity.ToString("N0", Localisation.Locale.Culture);
			Localisation.Localiser.ReassignMeshMaterial(ButtonLabel);

			tk2dBaseSprite icon = GetIcon(Message.Gift);
			Bounds textBounds;
			if (icon != null)
			{
				// Forces the label's mesh to update so its bounds match the new quantity text
				// before the icon is placed.
				ButtonLabel.ForceMeshUpdate();
				textBounds = ButtonLabel.renderer.bounds;
				icon.transform.localPosition = Vector3.zero;
				// Places the icon's left edge 0.1 units right of the text. For example, text
				// half-width 0.5 and icon half-width 0.3 put the icon centre 0.9 right of the text
				// centre.
				icon.transform.position = textBounds.center + Vector3.right * (textBounds.extents.x + 0.1f + icon.GetBounds().extents.x);
				icon.gameObject.SetActive(true);

				// Stored only when an icon exists. Otherwise _textBounds keeps its earlier value.
				_textBounds = textBounds;
			}

			// The previous handler is removed before the new one is added, so each row keeps one.
			Button.OnRelease -= _onRelease;
			_onRelease = () => 
			{
				if (_callbacks._onAccept != null)
				{
					_callbacks._onAccept(Message);
				}
			};
			Button.OnRelease += _onRelease;
			SetButtonEnabled(true);
		}

		private tk2dBaseSprite GetIcon(Gateway.Api.Dto.Gift gift)
		{
			// Returns null for a null gift, an unlisted gift type, or a potion or ingredient Id
			// that is not in the CMS data.
			if (gift == null)
			{
				return null;
			}

			tk2dBaseSprite icon = null;
			string id = null;

			switch (gift.Type)
			{
				case GiftType.Energy:
					id = "energy";
					break;

				case GiftType.SoftCurrency:
					id = "softcurrency";
					break;

				case GiftType.HardCurrency:
					id = "hardcurrency";
					break;

				case GiftType.LevelProgress:
					id = "xp";
					break;

				case GiftType.PotionIngredient:
					{
						CMS.PotionIngredientData ingredients = MainController.Instance.CMSData.PotionIngredientData;
						// A null or unknown Id gives no icon instead of a failed lookup.
						if (gift.Id != null && ingredients.ContainsKey(gift.Id))
						{
							CMS.PotionIngredient ingredient = ingredients[gift.Id];
							id = ingredient.SpriteID;
						}
						else
						{
							return null;
						}
						break;
					}

				case GiftType.Potion:
					{
						CMS.PotionData potions = MainController.Instance.CMSData.PotionData;
						if (gift.Id != null && potions.ContainsKey(gift.Id))
						{
							CMS.Potion potion = potions[gift.Id];
							id = potion.SpriteID;
						}
						else
						{
							return null;
						}
						break;
					}

				default:
					return null;
			}

			if (id != null)
			{
				GameObject go = new GameObject("Icon");
				// Parented next to the label and placed on the background's layer.
				go.transform.SetParent(ButtonLabel.transform.parent);
				go.layer = ButtonBackground.gameObject.layer;

				// The icon is fitted into a square 60% of the background's height, e.g. a
				// background 1.0 tall gives 0.6 by 0.6.
				float iconDimensions = ButtonBackground.GetBounds().size.y * 0.6f;

				Bounds iconBounds = new Bounds(Vector3.zero, new Vector3(iconDimensions, iconDimensions, 0f));
				tk2dSprite s = go.AddComponent<tk2dSprite>();
				s.SetSpriteAndScaleToFit(PotionSprites, id, Extensions.SpriteFitType.Fit, iconBounds);
				icon = s;
				// Kept in _icon so the next message Init destroys it.
				_icon = s;
			}

			return icon;
		}

		private void InitAcceptButton(string text)
		{
			ButtonLabel.text = text;
			Localisation.Localiser.ReassignMeshMaterial(ButtonLabel);
			// On the first call _onRelease is still null, and removing it leaves OnRelease
			// unchanged.
			Button.OnRelease -= _onRelease;
			_onRelease = () =>
			{
				if (_callbacks._onAccept != null)
				{
					_callbacks._onAccept(Message);
				}
			};
			Button.OnRelease += _onRelease;
			SetButtonEnabled(true);
		}

		private void InitViewButton()
		{
			// The label is localised through LocaliseMesh, and releasing the button calls _onView
			// instead of _onAccept.
			Localisation.Localiser.LocaliseMesh(ButtonLabel, "view");
			Button.OnRelease -= _onRelease;
			_onRelease = () =>
			{
				if (_callbacks._onView != null)
				{
					_callbacks._onView(Message);
				}
			};
			Button.OnRelease += _onRelease;
			SetButtonEnabled(true);
		}

		private void SetButtonEnabled(bool enabled)
		{
			// Only toggles the tk2dUIItem component. Every caller shown passes true.
			Button.enabled = enabled;
		}
	}
}
