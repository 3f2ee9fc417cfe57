/// <summary>
/// Chooses between default action behaviour and collecting text input from the user.
/// </summary>
public enum UIUserNotificationActionBehavior
{
  UIUserNotificationActionBehaviorDefault,
  UIUserNotificationActionBehaviorTextInput,
};
