/*
 * Provides debug GUI pieces: a static slot for a case hub callback context, a modal ValueEditor
 * that reads one typed value and reports it through callbacks, and the DebugFilters name tags.
 * kButtonWidth and kButtonHeight set the button size in other debug menus.
 */
using Rennelor;
using UnityEngine;
using UnityEngine.Rendering;
using Use = System.Reflection;
using System;
using Rennelor.Tools.Extensions;
using Newtonsoft.Json;


public class DebugMenu : MonoBehaviour
{
    public const int kButtonWidth = 200;
    public const int kButtonHeight = 25;

    /// <summary>
    /// Carries the callback to run when the case hub task list updates.
    /// </summary>
    public struct CaseHubArgs
    {
        public Action _onTaskListUpdated;
    }

    /// <summary>
    /// Static, so one context is shared by all DebugMenu instances; null means none is registered.
    /// </summary>
    private static CaseHubArgs? _caseHubContext;
    private bool _showCheats = true;
    private bool _showDebugMenu;
    private Vector2 _jumpToSceneScrollPosition;
    private IHasOnGUI _popup;
    private float _guiScale;
    private FPSCounter _fPSScript;
    private bool _showFPS;
    private bool _showQuestCheats;

    private GUIStyle _fPSStyle;

    public static void AddCaseHubContext(CaseHubArgs args)
    {
        _caseHubContext = args;
    }

    public static void RemoveCaseHubContext()
    {
        _caseHubContext = null;
    }
}

/// <summary>
/// Shows a centred box with a text field. Submit or Return converts the text to T and passes it to
/// onFinish, while Cancel or Escape calls onCancel; the owner closes the editor from those
/// callbacks.
/// </summary>
public class ValueEditor<T> : IHasOnGUI
{
    private const string kInputBox = "inputBox";
    private string _label;
    private Action<T> _onFinish;
    private Action _onCancel;
    private string _current;

    public ValueEditor(string label, T initial, Action<T> onFinish, Action onCancel)
    {
        _label = label;
        _current = initial.ToString();
        _onFinish = onFinish;
        _onCancel = onCancel;
    }

    public void OnGUI()
    {
        float renderScale = 1.5f;
        // Scales every later GUI call by 1.5, with no rotation or offset.
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(0f, new Vector3(0f, 1f, 0f)), new Vector3(renderScale, renderScale, 1f));

        Rect container = new Rect(0f, 0f, 300f, 100f);
        // Positions are in the scaled space, so the screen size is divided by the scale first. On
        // a 1920 by 1080 screen, x is (1280 - 300) / 2 = 490 and y is (720 - 100) / 2 = 310.
        container.x = (Screen.width / renderScale - container.width) / 2;
        container.y = (Screen.height / renderScale - container.height) / 2;
        GUI.Box(container, _label);
        GUI.BeginGroup(container);

        Event evnt = Event.current;

        // Keys are read from the current event before the field is drawn, and they count only
        // while the input box has focus.
        bool submitPressed = evnt.type == EventType.keyDown && evnt.keyCode == KeyCode.Return && GUI.GetNameOfFocusedControl() == kInputBox;
        bool cancelPressed = evnt.type == EventType.keyDown && evnt.keyCode == KeyCode.Escape && GUI.GetNameOfFocusedControl() == kInputBox;

        // Runs before the TextField, so a blocked character is cleared before the field reads the
        // event.
        RemoveInvalidInput(evnt);

        GUI.SetNextControlName(kInputBox);
        // Input is limited to 32 characters.
        _current = GUI.TextField(new Rect(10, 35, 200, 20), _current, 32);
        // Focus is forced back to the field on every call, so typing always goes to it.
        GUI.FocusControl(kInputBox);

        Rect buttonRect = new Rect(215, 35, 75, 20);

        if (submitPressed || GUI.Button(buttonRect, "Submit"))
        {
            bool parsed = true;
            T converted = default(T);
            // If the text fails to parse or does not fit T, parsed stays false: onFinish is
            // skipped and the typed text is kept.
            try
            {
                converted = (T)Convert.ChangeType(_current, typeof(T));
            }
            catch (FormatException)
            {
                parsed = false;
            }
            catch (OverflowException)
            {
                parsed = false;
            }
            if (parsed && _onFinish != null)
            {
                _onFinish(converted);
            }
        }

        // Moves the cancel button 25 units below submit.
        buttonRect.y += buttonRect.height + 5f;

        if (cancelPressed || GUI.Button(buttonRect, "Cancel"))
        {
            if (_onCancel != null)
            {
                _onCancel();
            }
        }

        GUI.EndGroup();
    }

    /// <summary>
    /// Blanks the event's character when it does not suit T. Integer types accept digits only, so a
    /// minus sign is also dropped; floating and decimal types also accept a dot; every other type
    /// accepts anything.
    /// </summary>
    private void RemoveInvalidInput(Event evnt)
    {
        char c = evnt.character;
        bool allowed = false;
        switch (Type.GetTypeCode(typeof(T)))
        {
            case TypeCode.Byte:
            case TypeCode.SByte:
            case TypeCode.Int16:
            case TypeCode.Int32:
            case TypeCode.Int64:
            case TypeCode.UInt16:
            case TypeCode.UInt32:
            case TypeCode.UInt64:
                allowed = c >= '0' && c <= '9';
                break;
            case TypeCode.Single:
            case TypeCode.Double:
            case TypeCode.Decimal:
                allowed = c >= '0' && c <= '9' || c == '.';
                break;
            default:
                allowed = true;
                break;
        }

        if (!allowed)
        {
            evnt.character = '\0';
        }
    }
}

namespace Unicorn
{
    /// <summary>
    /// String tags grouped by area. Some values differ from their field names, such as IAP holding
    /// "InAppPurchases" and Startup holding "StartUp".
    /// </summary>
    public static class DebugFilters
    {
        public static readonly string User = "User";
        public static readonly string Jigsaw = "Jigsaw";
        public static readonly string Gamefuel = "Gamefuel";
        public static readonly string UnicornUI = "UnicornUi";
        public static readonly string CaseManager = "CaseManager";
        public static readonly string AssetBundles = "AssetBundles";
        public static readonly string CaseHubScene = "CaseHubScene";
        public static readonly string ProfileScene = "ProfileScene";
        public static readonly string LoadingScreen = "LoadingScreen";
        public static readonly string MainController = "MainController";
        public static readonly string PopupController = "PopupController";
        public static readonly string SceneController = "SceneController";
        public static readonly string AndroidBackButton = "AndroidBackButton";
        public static readonly string HiddenObjectScene = "HiddenObjectScene";
        public static readonly string DataServicesClient = "DataServicesClient";
        public static readonly string ExternalServices = "ExternalServices";
        public static readonly string LocalNotifications = "LocalNotifications";
        public static readonly string Music = "Music";
        public static readonly string Mailbox = "Mailbox";
        public static readonly string GlobalAudio = "GlobalAudio";
        public static readonly string Achievements = "Achievements";
        public static readonly string SceneManager = "SceneManager";
        public static readonly string Startup = "StartUp";
        public static readonly string CoreState = "CoreState";
        public static readonly string Config = "Config";
        public static readonly string RateAppCheck = "RateAppCheck";
        public static readonly string Localisation = "Localisation";
        public static readonly string IAP = "InAppPurchases";
        public static readonly string HappyHour = "HappyHour";
    }
}
