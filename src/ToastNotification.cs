/*
 * Shows completed quests one at a time as a banner that slides in and out. ShowQuestNotification
 * starts a coroutine that keeps taking the next completed quest from the quest controller. Each
 * quest slides in from local y 1.5 to 0 over 0.5 s and stays about 4 s. It then slides back up,
 * and the display is hidden before the next quest is fetched.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Rennelor;
using Localisation;


public class ToastNotification : MonoBehaviour
{
  [SerializeField] private GameObject[] Icons = null;

  [SerializeField] private TMPro.TextMeshPro TextTitle = null;
  [SerializeField] private TMPro.TextMeshPro TextSubtitle = null;

  [SerializeField] private GameObject Display = null;

  private const float kZadjustToBeAboveTrails = -17f;
  /// <summary>
  /// True from the start of the loop until GetNextCompletedQuest returns null, so
  /// ShowQuestNotification cannot start a second loop while one is running.
  /// </summary>
  private bool _showingNotifications;

  private void Awake()
  {
    Display.transform.localPosition = new Vector3(0, 0, kZadjustToBeAboveTrails);
  }


  public void ShowQuestNotification()
  {
    if (_showingNotifications)
      return;

    StartCoroutine(QuestNotificationLoop());
  }


  private IEnumerator QuestNotificationLoop()
  {
    _showingNotifications = true;
    while (true)
    {
      var quest = MainController.Instance.QuestController.GetNextCompletedQuest();
      if (quest == null)
        break;

      ShowNotification(quest);
      yield return new WaitForSeconds(4f);

      LeanTween.moveLocalY(Display, 1.5f, 0.5f)
        .setEase(LeanTweenType.easeInCubic);
      yield return new WaitForSeconds(0.5f);
      Display.SetActive(false);
    }
    _showingNotifications = false;
  }


  private void ShowNotification(CMS.Quest quest)
  {
    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.BeastQuestComplete);

    Display.SetActive(true);
    Display.transform.localPosition = new Vector3(0, 1.5f, kZadjustToBeAboveTrails);
    
    LeanTween.moveLocalY(Display, 0, 0.5f)
      .setEase(LeanTweenType.easeOutCubic);

    Localiser.LocaliseMesh(TextTitle, "notification_quest_complete");
    Localiser.ReassignMeshMaterial(TextSubtitle);
    TextSubtitle.enableAutoSizing = false;
    TextSubtitle.text = quest.FormattedDescription;

    // Icons are indexed by tier minus one, so tier 1 shows Icons[0] and hides the rest; a tier
    // outside 1..Icons.Length leaves every icon hidden.
    for (int i = 0; i < Icons.Length; i++)
      Icons[i].SetActive(i == (int)quest.Tier - 1);
  }
}
