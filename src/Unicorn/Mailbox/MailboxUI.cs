/*
 * Drives the mailbox screen. Init keeps only the messages MailboxUtils.IsMessageViewable accepts
 * and sorts them newest first. ShowMainScreen then builds a scrolling list of MailboxItem rows
 * from them, or, when there are none, an empty state with at most one Facebook login or
 * energy-request row. The screen switches between a list state and a single-message view state,
 * and the back button uses that state to either hand control to the caller or return to the list.
 * Accepting a message goes through MailboxUtils.CanBeAccepted and the User consume calls. On
 * success the message is removed from both lists, the list is rebuilt and the caller's accept
 * callback fires.
 */
using UnityEngine;
using CMS;
using Localisation;
using Rennelor;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Rennelor.Tools.Extensions;
using Unicorn.Gateway.Api.Dto;

namespace Unicorn.Mailbox
{
    public class MailboxUI : MonoBehaviour
    {
        /// <summary>
        /// Only chooses which icon the back button shows; what a click does depends on _state, not
        /// on this mode.
        /// </summary>
        private enum BackButtonMode
        {
            Close,
            Back
        }

        /// <summary>
        /// Uninitialised holds until Init runs; OnBack has no case for it, so pressing back before
        /// Init does nothing.
        /// </summary>
        private enum State { 
            Uninitialised,
            MailList,
            MessageView
        }

        /// <summary>
        /// Local forward offset for the grey-out overlay, applied in InstantiateGreyOut.
        /// </summary>
        private const float kGreyOutDepth = 2f;

        /// <summary>
        /// Static, so each instance's Awake replaces the reference with its own new overlay, which
        /// is parented to that instance.
        /// </summary>
        private static GameObject _greyOutGO;

        #region unity fields

        [SerializeField] private tk2dUIItem BackButton;

        [SerializeField] private GameObject BackButtonCross;
        [SerializeField] private GameObject BackButtonArrow;

        [SerializeField] private GameObject NoMessagesUi;
        [SerializeField] private TextMeshPro LongMessage;

        [SerializeField] private MailboxButtons BottomButtons;

        [SerializeField] private MailboxHeader MessageHeader;

        /// <summary>
        /// Template row that Awake deactivates; ShowMessages and ShowEmpty clone it under
        /// MailboxItemsHolder and activate only the clones.
        /// </summary>
        [SerializeField] private MailboxItem MessageItemPrefab;
        [SerializeField] private Transform MailboxItemsHolder;
        /// <summary>
        /// Step between rows. ContainerSetter adds it to each next row's local y, and its absolute
        /// value times the row count plus MailboxItemListPaddingY gives the scroll content length.
        /// </summary>
        [SerializeField] private float MailboxItemOffsetY;
        [SerializeField] private float MailboxItemListPaddingY;

        [SerializeField] private tk2dUIScrollableArea ScrollableArea;

        #endregion

        private State _state;

        /// <summary>
        /// Viewable messages sorted newest first, or null when Init got none; RemoveMessage shrinks
        /// it as messages are handled.
        /// </summary>
        private List<MailboxMessage> _mailboxMessages;

        /// <summary>
        /// Rows currently on screen, in _mailboxMessages order when messages are shown; null after
        /// Reset until the next rebuild.
        /// </summary>
        private List<MailboxItem> _mailboxItems;

        #region callback fields
        private Callbacks _callbacks;

        /// <summary>
        /// Hooks passed in through Init. _onAccept and _onDecline receive the message after it is
        /// removed and the list rebuilt, _onBack fires on back from the list, and _onFacebookLogin
        /// fires after a successful login.
        /// </summary>
        public struct Callbacks
        {
            public Action<MailboxMessage> _onAccept;
            public Action<MailboxMessage> _onDecline;
            public Action _onBack;
            public Action _onFacebookLogin;

        }
        #endregion

        #region public methods

        /// <summary>
        /// Loads the mailbox prefab from Resources, moves it to the given z and returns it
        /// inactive; the caller must activate it and call Init, as no rows exist before that.
        /// </summary>
        public static MailboxUI Instantiate(float zDepth)
        {
            GameObject mailboxUI = Instantiate(Resources.Load("UI/Mailbox/UI_1920x1080")) as GameObject;
            mailboxUI.transform.position = mailboxUI.transform.position.WithZ(zDepth); ;
            MailboxUI mb = mailboxUI.GetComponent<MailboxUI>();
            mb.name = "Mailbox";
            mailboxUI.SetActive(false);
            return mb;
        }

        #endregion

        #region unity methods

        /// <summary>
        /// Creates the grey-out overlay, hides the row template so only its clones appear, and
        /// wires the on-screen back button to OnBack.
        /// </summary>
        private void Awake()
        {
            InstantiateGreyOut();

            MessageItemPrefab.gameObject.SetActive(false);

            BackButton.OnClick += OnBack;
        }

        /// <summary>
        /// Shared by the on-screen and Android back buttons. On the list it calls the caller's
        /// _onBack and does not hide anything itself; in a message view it returns to the list.
        /// </summary>
        void OnBack()
        {
            switch (_state) { 
                case State.MailList:
                    if (_callbacks._onBack != null)
                    {
                        _callbacks._onBack();
                    }
                    break;
                case State.MessageView:
                    ShowMainScreen();
                    break;
            }
        }

        /// <summary>
        /// Clears what any screen mode may have shown: empty-state UI, long text, header and every
        /// row. Bottom buttons and the back icon are not touched here, so each Show path sets them
        /// itself.
        /// </summary>
        private void Reset()
        {
            NoMessagesUi.gameObject.SetActive(false);
            LongMessage.gameObject.SetActive(false);
            MessageHeader.gameObject.SetActive(false);
            if (_mailboxItems != null)
            {
                foreach (MailboxItem item in _mailboxItems)
                {
                    Destroy(item.gameObject);
                }
            }
            // Nulled so nothing treats destroyed rows as live until a rebuild creates a new list.
            _mailboxItems = null;
        }

        #endregion

        #region private methods

        private void InstantiateGreyOut()
        {
            _greyOutGO = Instantiate(Resources.Load("Popups/GreyOut")) as GameObject;
            _greyOutGO.transform.SetParent(gameObject.transform, false);
            _greyOutGO.transform.localPosition = Vector3.forward * kGreyOutDepth;
        }

        #endregion

        #region initialisation

        /// <summary>
        /// Entry point after Instantiate, and the only place messages are filtered. Example:
        /// messages stamped 10:00, 12:00 and 11:00 that all pass the filter are stored as 12:00,
        /// 11:00, 10:00.
        /// </summary>
        public void Init(List<MailboxMessage> mailboxItems, Callbacks callbacks)
        {
            // Cleared first so a null or empty input leaves none of a previous Init's messages
            // behind.
            _mailboxMessages = null;

            if (mailboxItems.IsNullOrEmpty() == false)
            {
                // Copied into a new list, so the later Sort and RemoveMessage calls act on this
                // list and not on the one the caller passed.
                _mailboxMessages = new List<MailboxMessage>(mailboxItems.Where(MailboxUtils.IsMessageViewable));

                //newest first
                _mailboxMessages.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
            }

            _callbacks = callbacks;

            ShowMainScreen();
        }

        /// <summary>
        /// Rebuilds the list view from _mailboxMessages; accepts and declines show their effect
        /// through this full rebuild rather than by editing rows in place.
        /// </summary>
        private void ShowMainScreen()
        {
            Reset();
            // if we have mailbox items
            _state = State.MailList;
            if (_mailboxMessages.IsNullOrEmpty() == false)
            {
                ShowMessages();
            }
            else
            {
                ShowEmpty();
            }

            SetBackButtonMode(BackButtonMode.Close);
            // Registers OnBack with the Android back handler again each time the list is shown.
            MainController.Instance.AndroidBackButton.SetBackButton(OnBack);
        }

        /// <summary>
        /// Lays rows out in _mailboxMessages order; each row gets callbacks to open its own view or
        /// to accept directly. Example: with MailboxItemOffsetY -150 and padding 40, three rows sit
        /// at y 0, -150 and -300, and the content length is 150*3+40 = 490.
        /// </summary>
        private void ShowMessages()
        {
            BottomButtons.ShowSingle(new MailboxButtons.ButtonConfig()
            {
                Label = Localiser.Localise("mailbox_accept_all"),
                Active = true,
                OnClick = AcceptAll
            }, MailboxButtons.Style.Accept);

            MailboxItem.Callbacks callbacks = new MailboxItem.Callbacks();
            callbacks._onView = OnMessageViewed;
            callbacks._onAccept = AcceptMessage;

            ContainerSetter setter = new ContainerSetter(MailboxItemOffsetY, MailboxItemListPaddingY);

            //instantiate one per mailbox item
            int count = _mailboxMessages.Count;
            _mailboxItems = new List<MailboxItem>(count);
            for (int i = 0; i < count; i++)
            {
                MailboxMessage message = _mailboxMessages[i];

                // The kept world position does not matter, because localPosition is overwritten
                // right after.
                MailboxItem mailboxItem = Instantiate(MessageItemPrefab, MailboxItemsHolder, worldPositionStays: true) as MailboxItem;
                mailboxItem.gameObject.SetActive(true);
                mailboxItem.transform.localPosition = new Vector3(0f, setter.CurrentY, 0f);
                mailboxItem.Init(message, callbacks);

                _mailboxItems.Add(mailboxItem);

                setter.Next();
            }

            // Tells the scroll area how far the stacked rows extend.
            ScrollableArea.ContentLength = setter.ContentLength;
        }

        /// <summary>
        /// Action of the login row built by ShowEmpty; the result arrives in OnFacebookLogin.
        /// </summary>
        private void HandleFacebookButton(MailboxMessage message)
        {
            FacebookManager.Instance.Login(OnFacebookLogin, showErrors: true);
        }

        private void HandleInviteButton(MailboxMessage message)
        {
            if (FacebookFriendsList.IsOpen() == false)
            {
            }
        }

        /// <summary>
        /// Action of the energy-request row. Unless the friends list is already open, it opens the
        /// request popup at this UI's z minus 3.
        /// </summary>
        private void HandleRequestButton(MailboxMessage message)
        {
            if (FacebookFriendsList.IsOpen() == false)
            {

                FacebookManager.Instance.RequestEnergyPopup(transform.position.z-3);
            }
        }

        /// <summary>
        /// On success it reports a Facebook signup from "mailbox" when a user exists, notifies the
        /// caller and rebuilds. If there are still no messages, ShowEmpty now finds Facebook linked
        /// and can show the request row instead of the login row. A failed login changes nothing.
        /// </summary>
        private void OnFacebookLogin(bool success)
        {
            if (success)
            {
                var user = MainController.Instance.User;
                if (user != null)
                {
                    user.SendFBSignupEvent("mailbox");
                }
                _callbacks._onFacebookLogin();
                ShowMainScreen();
            }
        }

        /// <summary>
        /// Only rows whose template has no Body are handled here. Request-type ones go into a queue
        /// sent in one batch, and the rest are accepted one at a time. Example: a gift row without
        /// a body, a request row and a row with a body give one direct accept, one queued request
        /// and one row left alone.
        /// </summary>
        void AcceptAll()
        {
            if (_mailboxItems.IsNullOrEmpty() == false)
            {
                // Accepted rows are collected apart from _mailboxItems, because each accept's
                // completion can remove rows from _mailboxItems or replace it during a rebuild.
                var cloned = new List<MailboxItem>(_mailboxItems.Count);
                var energyRequestQueue = new Queue<MailboxMessage>(_mailboxItems.Count);

                foreach (MailboxItem mailboxItem in _mailboxItems)
                {
                    MailboxMessage message = mailboxItem.Message;
                    MailboxTemplate template = MailboxUtils.GetTemplate(message);
                    // Rows whose template id is missing from CMS data are skipped.
                    if (template == null)
                    {
                        continue;
                    }

                    //messages with a body are only accepted from their own view
                    if (template.Body == null)
                    {
                        if (template.Type == MailboxMessageType.Request)
                        {
                            energyRequestQueue.Enqueue(message);
                        }
                        else
                        {
                            cloned.Add(mailboxItem);
                        }

                        continue;
                    }
                }

                // Only Acceptable results are acted on. An energy gift at full energy is skipped
                // silently here, whereas AcceptMessage would show a prompt.
                foreach (MailboxItem mailboxItem in cloned)
                {
                    MailboxMessage message = mailboxItem.Message;
                    MailboxUtils.MessageAcceptable acceptable = MailboxUtils.CanBeAccepted(message);
                    switch (acceptable)
                    {
                        case MailboxUtils.MessageAcceptable.Acceptable:
                            {
                                AcceptMessage(message);
                                break;
                            }
                    }
                }

                //start sending all energy requests
                if (energyRequestQueue.Count > 0)
                {
                    // A prompt without a confirm button stays up while User sends the queued
                    // requests. Each sent message goes through OnMessageAccepted. When the queue
                    // finishes, the prompt is hidden and replaced by a result prompt whose confirm
                    // rebuilds the list.
                    MainController.Instance.PopupController.Game.ShowPrompt((popupUI) =>
                    {
                        popupUI.Init(Localiser.Localise("energy_sending_header"),
                            Localiser.Localise("energy_sending_in_progress"),
                            string.Empty);
                        popupUI.GetSingleConfirmButton().gameObject.SetActive(false);

                        MainController.Instance.User.ConsumeMailboxMessageQueue(energyRequestQueue, 
                            onConsumed: (message) => OnMessageAccepted(message),
                            onComplete: (status) =>
                            {
                                MainController.Instance.PopupController.Game.HidePrompt(() => {
                                    ShowMessageConsumptionCompletedPrompt(status, () => ShowMainScreen());
                                });
                            }
                            );
                    }, "UI/GenericPopup/UI_1920x1080");
                    // Returns so the final rebuild comes only from the result prompt's confirm
                    // after the queue is done.
                    return;
                }

                // With no requests queued, the list is rebuilt right away to reflect the direct
                // accepts.
                ShowMainScreen();
            }
        }

        /// <summary>
        /// Empty state with a disabled accept-all button and at most one row. An unlinked Facebook
        /// account gets a login row, a linked one with friends gets an energy-request row, and
        /// otherwise there is no row. The row list is still created, so it is non-null even with no
        /// rows.
        /// </summary>
        private void ShowEmpty()
        {
            NoMessagesUi.gameObject.SetActive(true);

            BottomButtons.ShowSingle(new MailboxButtons.ButtonConfig()
            {
                Label = Localiser.Localise("mailbox_accept_all"),
                Active = false,
                OnClick = null
            }, MailboxButtons.Style.Accept);

            _mailboxItems = new List<MailboxItem>(2);
            ContainerSetter setter = new ContainerSetter(MailboxItemOffsetY, MailboxItemListPaddingY);

            if (FacebookManager.Instance.IsFacebookLinked() == false)
            {
                MailboxItem mailboxItem = Instantiate(MessageItemPrefab, MailboxItemsHolder, worldPositionStays: true) as MailboxItem;
                mailboxItem.gameObject.SetActive(true);
                mailboxItem.transform.localPosition = new Vector3(0f, setter.CurrentY, 0f);

                MailboxItem.Callbacks callbacks = new MailboxItem.Callbacks();
                callbacks._onView = OnMessageViewed;
                callbacks._onAccept = HandleFacebookButton;
                // Text-only row: a label and button text instead of a message, with the button
                // opening the Facebook login.
                mailboxItem.Init(Localiser.Localise("mailbox_facebook_login"), Localiser.Localise("mailbox_facebook_login_button"), callbacks, showFacebookIcon: true);

                _mailboxItems.Add(mailboxItem);

                setter.Next();
            }
            else if (FacebookManager.Instance.ListFriends.IsNullOrEmpty() == false)
            {
                MailboxItem.Callbacks callbacks = new MailboxItem.Callbacks();
                callbacks._onView = OnMessageViewed;
                callbacks._onAccept = HandleRequestButton;
                MailboxItem mailboxItem = Instantiate(MessageItemPrefab, MailboxItemsHolder, worldPositionStays: true) as MailboxItem;
                mailboxItem.gameObject.SetActive(true);
                mailboxItem.transform.localPosition = new Vector3(0f, setter.CurrentY, 0f);
                mailboxItem.Init(Localiser.Localise("mailbox_facebook_request"), Localiser.Localise("mailbox_facebook_request_button"), callbacks, showFacebookIcon: true);

                _mailboxItems.Add(mailboxItem);

                setter.Next();
            }
            ScrollableArea.ContentLength = setter.ContentLength;
        }

        /// <summary>
        /// Single-message view. It clears the list, shows the header and the template Body as long
        /// text, switches the back icon to the arrow and offers one accept button bound to this
        /// message. It sets _state so that back returns to the list.
        /// </summary>
        private void ShowMessageView(MailboxMessage message)
        {
            Reset();

            _state = State.MessageView;

            CMS.MailboxTemplate template = MailboxUtils.GetTemplate(message);

            MessageHeader.gameObject.SetActive(true);
            MessageHeader.Init(message, template);

            LongMessage.gameObject.SetActive(true);
            // Refreshes LongMessage's material through the Localiser before the body text is
            // assigned.
            Localiser.ReassignMeshMaterial(LongMessage);
            LongMessage.text = template.Body;

            SetBackButtonMode(BackButtonMode.Back);

            BottomButtons.ShowSingle(new MailboxButtons.ButtonConfig()
            {
                Label = Localiser.Localise("accept"),
                Active = true,
                OnClick = () => AcceptMessage(message)
            }, MailboxButtons.Style.Accept);
        }

        /// <summary>
        /// Shows exactly one of the cross or arrow icons; any other mode throws.
        /// </summary>
        private void SetBackButtonMode(BackButtonMode backButtonMode)
        {
            switch (backButtonMode)
            {
                case BackButtonMode.Close:
                    BackButtonCross.gameObject.SetActive(true);
                    BackButtonArrow.gameObject.SetActive(false);
                    break;
                case BackButtonMode.Back:
                    BackButtonCross.gameObject.SetActive(false);
                    BackButtonArrow.gameObject.SetActive(true);
                    break;
                default:
                    throw new Exception("Unhandled back button mode!: " + backButtonMode);
            }
        }

        /// <summary>
        /// Acts on CanBeAccepted's result. A request shows a sending prompt with no confirm button,
        /// closed once the server reply has been handled, while other acceptable types are consumed
        /// directly. Energy full shows an OK prompt, and NotAcceptableNoTemplate falls to the
        /// default case and throws.
        /// </summary>
        private void AcceptMessage(MailboxMessage message)
        {
            MailboxUtils.MessageAcceptable acceptable = MailboxUtils.CanBeAccepted(message);
            switch (acceptable)
            {
                case MailboxUtils.MessageAcceptable.Acceptable:
                    {
                        CMS.MailboxTemplate template = MailboxUtils.GetTemplate(message);
                        bool isRequest = template.Type == MailboxMessageType.Request;

                        if (isRequest)
                        {
                            MainController.Instance.PopupController.Game.ShowPrompt((popupUI) => 
                            {
                                popupUI.Init(Localiser.Localise("energy_sending_header"),
                                    Localiser.Localise("energy_sending_in_progress"),
                                    string.Empty);
                                popupUI.GetSingleConfirmButton().gameObject.SetActive(false);

                                ConsumeMailboxMessage(message, 
                                    () => { MainController.Instance.PopupController.Game.HidePrompt(null); });
                            }, "UI/GenericPopup/UI_1920x1080");
                        }
                        else
                        {
                            ConsumeMailboxMessage(message, null);
                        }

                        break;
                    }
                case MailboxUtils.MessageAcceptable.NotAcceptableEnergyFull:
                    {
                        MainController.Instance.PopupController.Game.ShowPrompt((prompt) => {
                            prompt.Init(Localiser.Localise("mailbox_accept_error"),
                                Localiser.Localise("mailbox_energy_full"),
                                Localiser.Localise("button_ok"));
                            prompt.OnConfirm += () => MainController.Instance.PopupController.Game.HidePrompt(null);
                        }, "UI/GenericPopup/UI_1920x1080");
                    }
                    break;
                default:
                    throw new Exception("Unhandled result!");
            }
        }

        /// <summary>
        /// Asks User to consume the message. Ok leads to OnMessageAccepted, and any other status
        /// shows the error prompt and leaves the message listed. onComplete runs after either
        /// branch.
        /// </summary>
        private void ConsumeMailboxMessage(MailboxMessage message, Action onComplete)
        {
            MainController.Instance.User.ConsumeMailboxMessage(message, (result) =>
            {
                if (result == User.MessageConsumptionStatus.Ok)
                {
                    OnMessageAccepted(message);
                }
                else
                {
                    ShowMessageConsumptionCompletedPrompt(result);
                }

                if (onComplete != null)
                {
                    onComplete();
                }
            });
        }

        /// <summary>
        /// Maps a consumption status to a prompt: Ok gives the energy-sent texts, every other
        /// status the connection-error texts. onConfirm runs when the prompt is confirmed.
        /// </summary>
        private static void ShowMessageConsumptionCompletedPrompt(User.MessageConsumptionStatus result, Action onConfirm = null)
        {
            string headerLoc;
            string messageLoc;
            switch (result)
            {
                case User.MessageConsumptionStatus.Ok:
                    headerLoc = Localiser.Localise("dialogue_heading_energy_sent");
                    messageLoc = Localiser.Localise("energy_sending_success");
                    break;
                default:
                    headerLoc = Localiser.Localise("dialogue_heading_error");
                    messageLoc = Localiser.Localise("energy_sending_error_connection");
                    break;
            }
            MainController.Instance.PopupController.Error.ShowPrompt(headerLoc, messageLoc, Localiser.Localise("button_confirm"),onConfirm: onConfirm);
        }

        /// <summary>
        /// Refreshes the stat display, then removes the message, rebuilds the list and notifies the
        /// caller, in that order, so the caller is told only after the screen is updated.
        /// </summary>
        private void OnMessageAccepted(MailboxMessage message)
        {
            AnimateRewardReciept(message, () =>
            {
                RemoveMessage(message);
                ShowMainScreen();

                if (_callbacks._onAccept != null)
                {
                    _callbacks._onAccept(message);
                }
            });
        }

        /// <summary>
        /// Forces the user stat display to refresh the counter for the gift's type, then calls
        /// onComplete at once. With no gift or no stat UI only onComplete runs; an unlisted gift
        /// type throws before onComplete.
        /// </summary>
        private void AnimateRewardReciept(MailboxMessage message, Action onComplete)
        {
            if (message.Gift != null)
            {
                UserStatUI usui = MainController.Instance.GetUserStatUI();
                if (usui != null)
                {
                    switch (message.Gift.Type)
                    {
                        case GiftType.Energy:
                            {
                                usui.ForceUpdateEnergy();
                                break;
                            }
                        case GiftType.HardCurrency:
                            {
                                usui.ForceUpdateHardCurrency();
                                break;
                            }
                        case GiftType.SoftCurrency:
                            {
                                usui.ForceUpdateSoftCurrency();
                                break;
                            }
                        case GiftType.LevelProgress:
                            {
                                usui.ForceUpdateXp();
                                break;
                            }
                        case GiftType.None:
                        case GiftType.Item:
                        case GiftType.Message:
                            {
                                //NO OP
                                break;
                            }
                        default:
                            {
                                throw new Exception("Unhandled gift type: " + message.Gift.Type);
                            }
                    }
                }
            }
            if (onComplete != null)
            {
                onComplete();
            }
        }

        /// <summary>
        /// Removes the message and rebuilds the list before passing the message to _onDecline.
        /// </summary>
        private void OnMessageDeclined(MailboxMessage message)
        {
            RemoveMessage(message);
            ShowMainScreen();

            if (_callbacks._onDecline != null)
            {
                _callbacks._onDecline(message);
            }
        }

        #region item callbacks

        private void OnMessageViewed(MailboxMessage message)
        {
            ShowMessageView(message);
        }

        #endregion

        /// <summary>
        /// Drops the message from _mailboxMessages and destroys its row if one is on screen, found
        /// by comparing each row's Message with ==. Callers rebuild the list afterwards.
        /// </summary>
        private void RemoveMessage(MailboxMessage message)
        {
            _mailboxMessages.Remove(message);

            if (_mailboxItems != null)
            {
                int index = _mailboxItems.FindIndex((predicateItem) => predicateItem.Message == message);
                if (index >= 0)
                {
                    MailboxItem item = _mailboxItems[index];

                    _mailboxItems.Remove(item);
                    Destroy(item.gameObject);
                }
            }
        }

        /// <summary>
        /// Stacks rows vertically. CurrentY starts at 0 and is where the next row goes, and
        /// ContentLength uses the absolute step so a downward (negative) step still gives a
        /// positive length. With no rows, ContentLength is just the padding.
        /// </summary>
        private class ContainerSetter
        {
            public int ItemCount { get; private set; }
            public float CurrentY { get; private set; }

            public float ItemOffsetY { get; private set; }
            public float Padding { get; private set; }

            public float ContentLength { get { return Mathf.Abs(ItemOffsetY) * ItemCount + Padding; } }


            public ContainerSetter(float itemOffsetY, float padding)
            {
                ItemOffsetY = itemOffsetY;
                Padding = padding;
            }

            /// <summary>
            /// Call after placing each row, so the next row gets the following slot and the count
            /// includes the row just placed.
            /// </summary>
            public void Next()
            {
                CurrentY += ItemOffsetY;
                ItemCount++;
            }
        }
        #endregion
    }
}
