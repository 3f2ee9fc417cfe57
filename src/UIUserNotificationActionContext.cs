/// <summary>
/// Two values choosing between the default and the minimal notification action context.
/// </summary>
public enum UIUserNotificationActionContext
{
  UIUserNotificationActionContextDefault,
  UIUserNotificationActionContextMinimal,
};
