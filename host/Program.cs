// The host: does the engine's part for the game on this machine. It runs the engine stand-in's
// player loop on the Bootstrap scene, prints each scene the game enters, and hands typed lines to
// the game as input ("tap NAME" clicks the button of that name, "wait SECONDS" lets time pass,
// "quit" ends). The stand-in has no animation clips and no touch screen: where a scene of the start
// waits for the end of an animation or for a tap, the table below does what the real animation
// (its events) and the player would do; nothing of the game's own is skipped.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class Program
{
    // What the host does in each scene during the start, in order: once the thing it waits for is
    // shown and has been for the given seconds (a look, or an animation's length), the action is
    // done (again each second while shown, if so marked).
    static readonly Dictionary<string, (Func<bool> shown, float look, Action act, bool again)[]> Scenes = new Dictionary<string, (Func<bool>, float, Action, bool)[]>
    {
        // The intro animation calls LogoSceneController.EnableSkipping by an animation event; then
        // the player taps the screen to go on.
        ["LogoScene"] = new (Func<bool>, float, Action, bool)[]
        {
            (Shown("LogoSceneController"), 1f, () => AnimationEvent("LogoSceneController", "EnableSkipping"), false),
            (Shown("LogoSceneController"), 1f, () => TapScreen(), false),
        },
        // First launch only: the age check (AgeCheckUI); the player keeps the age shown and taps Continue.
        ["StartupScene"] = new (Func<bool>, float, Action, bool)[]
        {
            (() => UnityEngine.Object.FindObjectOfType<AgeCheckUI>() != null, 1f, () => Tap("ContinueButton"), false),
        },
        // The title screen: the player taps Play.
        ["IntroScene"] = new (Func<bool>, float, Action, bool)[]
        {
            (Shown("PlayGameButton"), 1f, () => Tap("PlayGameButton"), false),
        },
        // A dialogue: the player taps the background for each next line, until the scene ends.
        ["DialogueScene"] = new (Func<bool>, float, Action, bool)[]
        {
            (Shown("Background"), 1f, () => Tap("Background"), true),
        },
        // The first search (the tutorial's): once the search has begun (the tutorial gives input
        // two seconds after its first message), the player taps each item in the scene once. On
        // the results, the continue button's Animator enters its Active state once the score has
        // been counted (a state-machine behaviour calls Button.HandleStateEnter), and the player
        // taps it.
        ["HiddenObjectScene"] = new (Func<bool>, float, Action, bool)[]
        {
            (() => NextItem() != null, 5f, () => TapItem(), true),
            (() => UnityEngine.Object.FindObjectOfType<Unicorn.Scenes.HiddenObject.ScorePopup>() != null, 6f, () => TapResultsContinue(), false),
        },
    };

    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static float _clockAt;
    static string _scene;
    static float _since, _lastMove;
    static int _done;
    static bool _starting, _acted;
    static readonly HashSet<string> _tapped = new HashSet<string>();

    public static int Main(string[] args)
    {
        string data = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "game-host");
        EngineHost.PersistentDataPath = Path.Combine(data, "persistent");
        EngineHost.TemporaryCachePath = Path.Combine(data, "cache");
        Start();
        Console.WriteLine("commands: tap NAME, wait SECONDS, quit");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (!Send(line)) return 0;
        }
        return 0;
    }

    /// <summary>
    /// Loads the Bootstrap scene and runs until the game reaches CaseSelect, or waits for the
    /// player (ten seconds with no new scene, and nothing left for the host to do in this one), or
    /// three minutes pass.
    /// </summary>
    public static void Start()
    {
        _scene = null;
        Clock.Restart();
        _clockAt = Time.realtimeSinceStartup;
        UnityEngine.SceneManagement.SceneManager.LoadScene("BootstrapScene");
        float end = Time.realtimeSinceStartup + 180f;
        _starting = true;
        while (_scene != "CaseSelectScene" && Time.realtimeSinceStartup < end && !(Pending() == 0 && Time.time - _lastMove >= 10f)) Step();
        _starting = false;
        Run(1f);
    }

    /// <summary>Hands one typed line to the game; false on "quit".</summary>
    public static bool Send(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        switch (words[0])
        {
            case "tap":
                if (words.Length > 1) Tap(words[1]);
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

    static Func<bool> Shown(string name)
    {
        return () => GameObject.Find(name) != null;
    }

    static void Tap(string name)
    {
        Console.WriteLine(EngineHost.Click(name) ? "host: tap " + name : "host: no button to tap: " + name);
    }

    // The next hidden-object item in the scene not tapped yet.
    static string NextItem()
    {
        foreach (var item in UnityEngine.Object.FindObjectsOfType<Unicorn.Scenes.HiddenObject.HiddenObjectItem>())
            if (!_tapped.Contains(item.name)) return item.name;
        return null;
    }

    static void TapItem()
    {
        string item = NextItem();
        _tapped.Add(item);
        Tap(item);
    }

    static void TapResultsContinue()
    {
        var button = (Component)typeof(Unicorn.Scenes.HiddenObject.ScorePopup).GetField("_continueButton", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(UnityEngine.Object.FindObjectOfType<Unicorn.Scenes.HiddenObject.ScorePopup>());
        button.GetType().GetMethod("HandleStateEnter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { Animator.StringToHash("Active") });
        Console.WriteLine("host: tap continue");
        button.GetComponentInChildren<tk2dUIItem>().SimulateClick();
    }

    static void TapScreen()
    {
        Console.WriteLine("host: tap screen");
        EngineHost.Tap(new Vector2(Screen.width / 2f, Screen.height / 2f));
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

    // The host's actions left in the current scene.
    static int Pending()
    {
        return Scenes.TryGetValue(_scene ?? "", out var acts) ? acts.Length - _done : 0;
    }

    // One frame; prints each scene the game enters, and during the start does the scene's table entries when due.
    static void Step()
    {
        EngineHost.Step();
        // As on a device, the game's clock keeps to real time (its server calls take real time).
        int ahead = (int)((Time.realtimeSinceStartup - _clockAt - Clock.Elapsed.TotalSeconds) * 1000);
        if (ahead > 0) Thread.Sleep(ahead);
        string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (scene != _scene)
        {
            _scene = scene;
            _lastMove = Time.time;
            _done = 0;
            _acted = false;
            _tapped.Clear();
            Console.WriteLine("scene: " + scene);
        }
        if (_starting && Scenes.TryGetValue(scene ?? "", out var acts) && _done < acts.Length)
        {
            if (!acts[_done].shown())
            {
                // An action done again while its thing is shown is over once that is gone.
                if (acts[_done].again && _acted) _done++;
                _acted = false;
                _since = Time.time;
            }
            else if (Time.time - _since >= (_acted ? 1f : acts[_done].look))
            {
                acts[_done].act();
                _acted = acts[_done].again;
                if (!_acted) _done++;
                _since = _lastMove = Time.time;
            }
        }
    }
}
