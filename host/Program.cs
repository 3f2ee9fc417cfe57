// The host: does the engine's part for the game on this machine. It runs the engine stand-in's
// player loop on the Bootstrap scene, prints each scene the game enters, and hands typed lines to
// the game as input ("tap NAME" clicks the button of that name, "wait SECONDS" lets time pass,
// "quit" ends). The stand-in has no animation clips and no touch screen: where a scene of the start
// waits for the end of an animation or for a tap, the table below does what the real animation
// (its events) and the player would do; nothing of the game's own is skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public static class Program
{
    // What the host does in a scene, after the given simulated seconds in it.
    static readonly Dictionary<string, (float after, Action act)[]> Scenes = new Dictionary<string, (float, Action)[]>
    {
        // The intro animation calls LogoSceneController.EnableSkipping by an animation event; then
        // the player taps the screen to go on.
        ["LogoScene"] = new (float, Action)[]
        {
            (1f, () => AnimationEvent("LogoSceneController", "EnableSkipping")),
            (1.5f, () => EngineHost.Tap(new Vector2(960f, 540f))),
        },
    };

    static string _scene;
    static float _enteredAt;
    static int _done;

    public static int Main(string[] args)
    {
        string data = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "game-host");
        EngineHost.PersistentDataPath = Path.Combine(data, "persistent");
        EngineHost.TemporaryCachePath = Path.Combine(data, "cache");
        Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (!Send(line)) return 0;
        }
        return 0;
    }

    /// <summary>Loads the Bootstrap scene and runs until the game reaches CaseSelect (or a minute's simulated time has passed).</summary>
    public static void Start()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("BootstrapScene");
        for (int frame = 0; frame < 120f / EngineHost.FrameTime && _scene != "CaseSelectScene"; frame++) Step();
        Run(2f);
    }

    /// <summary>Hands one typed line to the game; false on "quit".</summary>
    public static bool Send(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        switch (words[0])
        {
            case "tap":
                Console.WriteLine(words.Length > 1 && EngineHost.Click(words[1]) ? "tapped " + words[1] : "no button to tap: " + line);
                Run(0.1f);
                break;
            case "wait":
                Run(words.Length > 1 && float.TryParse(words[1], out float s) ? s : 1f);
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("commands: tap NAME, wait SECONDS, quit");
                break;
        }
        return true;
    }

    // An animation event: the engine calls the named method (private ones too) on each script of the animated object.
    static void AnimationEvent(string objectName, string method)
    {
        foreach (MonoBehaviour script in GameObject.Find(objectName).GetComponents<MonoBehaviour>())
            script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(script, null);
    }

    // Runs the player loop for the given simulated seconds.
    static void Run(float seconds)
    {
        for (int frame = 0; frame < seconds / EngineHost.FrameTime; frame++) Step();
    }

    // One frame; prints each scene the game enters, and does the scene's table entries when due.
    static void Step()
    {
        EngineHost.Step();
        string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (scene != _scene)
        {
            _scene = scene;
            _enteredAt = Time.time;
            _done = 0;
            Console.WriteLine("scene: " + scene);
        }
        if (scene != null && Scenes.TryGetValue(scene, out var acts) && _done < acts.Length && Time.time - _enteredAt >= acts[_done].after)
        {
            acts[_done++].act();
        }
    }
}
