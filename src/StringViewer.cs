/*
 * Draws a close button above a 900 by 600 scroll area that shows fixed text. Pressing close calls
 * the supplied callback, which the caller uses to dismiss the viewer.
 */
using System;
using UnityEngine;

internal class StringViewer : IHasOnGUI
{
    private Vector2 _scrollPosition;
    private Action _onCancel;
    private string _text = string.Empty;

    public StringViewer(string text, Action onCancel)
    {
        _text = text;
        _onCancel = onCancel;
    }

    public void OnGUI()
    {
        GUILayout.BeginVertical();

        if (GUILayout.Button("Close"))
        {
            if (_onCancel != null)
            {
                _onCancel();
            }
        }

        _scrollPosition = GUILayout.BeginScrollView(_scrollPosition, GUI.skin.box, GUILayout.Width(900), GUILayout.Height(600));

        // The edited string returned here is discarded, so _text never changes.
        GUILayout.TextField(_text, "Label");

        GUILayout.EndScrollView();

        GUILayout.EndVertical();
    }
}
