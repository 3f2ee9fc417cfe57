namespace Unicorn.Scenes.CaseHub
{
    /// <summary>
    /// What a task costs to start: nothing, energy, stars, or a waiting time in minutes.
    /// </summary>
    public enum Currency
    {
        Free,
        Energy,
        Stars,
        Time
    }
}
