namespace Unicorn.Scenes.CaseHub
{
    /// <summary>
    /// What the hub screens may ask of the primary screen controller.
    /// </summary>
    public interface IPrimaryScreenControllerAccessors
    {
        bool IsTransitioning();
    }
}
