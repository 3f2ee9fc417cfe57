namespace Unicorn
{
    /// <summary>
    /// The device platform reported to analytics and in the data services request headers.
    /// </summary>
    public enum PlatformType
    {
        iOS,
        Android
    }
}
