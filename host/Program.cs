// The host: does the engine's part for the game on this machine. It runs the engine stand-in's
// player loop on the Bootstrap scene, prints each scene the game enters, and hands typed lines to
// the game as input ("tap NAME" clicks the button of that name, "wait SECONDS" lets time pass,
// "quit" ends).
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    static string _scene;

    public static int Main(string[] args)
    {
        string data = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "game-host");
        EngineHost.PersistentDataPath = Path.Combine(data, "persistent");
        EngineHost.TemporaryCachePath = Path.Combine(data, "cache");
        UnityEngine.SceneManagement.SceneManager.LoadScene("BootstrapScene");
        Run(120);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0])
            {
                case "tap":
                    Console.WriteLine(words.Length > 1 && EngineHost.Click(words[1]) ? "tapped " + words[1] : "no button to tap: " + line);
                    Run(3);
                    break;
                case "wait":
                    Run(words.Length > 1 && float.TryParse(words[1], out float s) ? s : 1f);
                    break;
                case "quit":
                    return 0;
                default:
                    Console.WriteLine("commands: tap NAME, wait SECONDS, quit");
                    break;
            }
        }
        return 0;
    }

    // Runs the player loop for the given simulated seconds, printing each scene the game enters.
    static void Run(float seconds)
    {
        for (int frame = 0; frame < seconds / EngineHost.FrameTime; frame++)
        {
            EngineHost.Step();
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            if (scene != _scene)
            {
                _scene = scene;
                Console.WriteLine("scene: " + scene);
            }
        }
    }
}
