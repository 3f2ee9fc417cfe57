/*
 * Groups public, inspector-assigned references to a case's completion texts, its closed-state
 * node, the BeastIcons medal display, the star node and the quest notification, with no logic of
 * its own.
 */
using CMS;
using TMPro;
using UnityEngine;

namespace Scenes.CaseSelect {
    public class CaseCompletionDisplay : MonoBehaviour {

        [SerializeField] public TextMeshPro CaseCompletionText;
        [SerializeField] public TextMeshPro BeastQuestCompletionText;

        [SerializeField] public GameObject ClosedNode;
        [SerializeField] public TextMeshPro ClosedText;
        [SerializeField] public BeastIcons BeastIcons;

        [SerializeField] public GameObject StarNode;

        [SerializeField] public GameObject QuestNotification;
        [SerializeField] public TextMeshPro QuestNotificationText;
    }
}
