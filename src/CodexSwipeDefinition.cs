/// <summary>
/// deltaAngle is a step direction, -1 or +1, not degrees.
/// </summary>
public class CodexSwipeDefinition
{
    public int ringIndex;
    public int deltaAngle;

    public CodexSwipeDefinition(int ringIndex, int deltaAngle)
    {
        this.ringIndex = ringIndex;
        this.deltaAngle = deltaAngle;
    }
}
