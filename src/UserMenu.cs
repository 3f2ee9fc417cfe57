/*
 * Draws a debug page showing session and device identifiers, plus buttons that reset or delete
 * save data, synchronise to the server, or show a profile dump or friend list, and an optional
 * column of test buttons. A text popup, once opened, replaces the whole page until its close
 * button clears it. The close callback gets false from Back and true after the reset, delete and
 * synchronise actions.
 */
using System;
using Rennelor;
using Rennelor.Tools.Extensions;
using Newtonsoft.Json;
using UnityEngine;
using Unicorn;

internal class UserMenu : IHasOnGUI
{
    private Action<bool> _onClose;
    private IHasOnGUI _popup;
    private Action[] _tests;
    private Vector2 _testsScrollPosition;

    public UserMenu(Action<bool> onClose)
    {
        _onClose = onClose;
    }

    public void OnGUI()
    {
        // Only the popup is drawn while it is open; clearing _popup from its close callback brings
        // the menu back on the next OnGUI call.
        if (_popup != null)
        {
            _popup.OnGUI();
            return;
        }

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Back", GUILayout.Width(DebugMenu.kButtonWidth), GUILayout.Height(DebugMenu.kButtonHeight)))
        {
            if (_onClose != null)
            {
                _onClose(false);
            }
        }

        GUILayout.BeginVertical(GUI.skin.box);

        User user = MainController.Instance.User;

        GUILayout.BeginHorizontal();
        GUILayout.Label("Session ID:");
        // Shown in text fields so the values can be selected; any edits are discarded.
        GUILayout.TextField(user.SessionId);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Device ID:");
        GUILayout.TextField(User.GetDeviceId());
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Device Model:");
        GUILayout.TextField(SystemInfo.deviceModel);
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();

        if (GUILayout.Button("Reset User Data", GUILayout.Width(DebugMenu.kButtonWidth), GUILayout.Height(DebugMenu.kButtonHeight)))
        {
            // Restarts the game after clearing the data, then closes the menu with true.
            User.ResetUserData();
            MainController.Instance.RestartGame();

            if (_onClose != null)
            {
                _onClose(true);
            }
        }

        if (GUILayout.Button("Delete Local Save Data", GUILayout.Width(DebugMenu.kButtonWidth), GUILayout.Height(DebugMenu.kButtonHeight)))
        {
            User.DeleteLocalSaveData();
            MainController.Instance.RestartGame();

            if (_onClose != null)
            {
                _onClose(true);
            }
        }

        // The synchronise button appears only when MainController.Instance exists, and it passes
        // no callbacks.
        if (MainController.Instance != null)
        {
            if (GUILayout.Button("Synchronise Data to Server", GUILayout.Width(DebugMenu.kButtonWidth), GUILayout.Height(DebugMenu.kButtonHeight)))
            {
                MainController.Instance.User.SynchroniseToServer(null, null);

                if (_onClose != null)
                {
                    _onClose(true);
                }
            }
        }
        
        if (GUILayout.Button("View Profile Snapshot", GUILayout.Width(DebugMenu.kButtonWidth), GUILayout.Height(DebugMenu.kButtonHeight)))
        {
            string snapshot = MainController.Instance.User.GetProfileDump();

            _popup = new StringViewer(snapshot,
                delegate
                {
                    _popup = null;
                });
        }

        // The friends button appears only when the friend list is non-empty; the list is shown as
        // indented JSON.
        if (FacebookManager.Instance != null && !FacebookManager.Instance.ListFriends.IsNullOrEmpty() && GUILayout.Button("View Facebook Friends", GUILayout.Width(DebugMenu.kButtonWidth), GUILayout.Height(DebugMenu.kButtonHeight)))
        {
            string friends = JsonConvert.SerializeObject(FacebookManager.Instance.ListFriends, Formatting.Indented);

            _popup = new StringViewer(friends,
                delegate
                {
                    _popup = null;
                });
        }

        GUILayout.EndVertical();

        GUILayout.BeginVertical();

        if (_tests != null)
        {
            GUILayout.Label("Tests:");
            // The list scrolls once it passes the height of about nine buttons.
            _testsScrollPosition = GUILayout.BeginScrollView(_testsScrollPosition, GUILayout.Width(DebugMenu.kButtonWidth + 25), GUILayout.MaxHeight(DebugMenu.kButtonHeight * 9));
            for (int i = 0; i < _tests.Length; ++i)
            {
                Action test = _tests[i];
                // Each test is a button labelled with its delegate's method name, and it runs as
                // soon as it is clicked.
                if (GUILayout.Button(test.Method.Name, GUILayout.Width(DebugMenu.kButtonWidth), GUILayout.Height(DebugMenu.kButtonHeight)))
                {
                    test();
                }
            }

            GUILayout.EndScrollView();
        }

        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }
}
