// The host: does the engine's part for the game on this machine (see README).
public static class Program
{
    public static int Main(string[] args)
    {
        System.Console.WriteLine("host: nothing to start yet");
        return 0;
    }
}
