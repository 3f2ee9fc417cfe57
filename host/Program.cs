// The host: does the engine's part for the game on this machine. It runs the engine stand-in's
// player loop on the Bootstrap scene, prints each scene the game enters, and hands typed lines to
// the game as input, as the device's screen and touch would ("look" prints, each with its place on
// the screen, the buttons a tap reaches, the other things a touch reaches, a spell's path, the images
// the game chose and the texts shown, "tap NAME N" clicks the N-th button of that name, or the immediate-mode GUI
// button of that label, "tap @X,Y" touches that screen point, "drag NAME DX DY" drags from that
// object's place, or a shown text's, "drag @X,Y DX DY" from that point, "back" presses Android's
// back button, "pause SECONDS" puts the game in the background for that long, "wait SECONDS" lets
// time pass, counted from when the line is read, "quit" ends, as the game's Application.Quit does). The stand-in has no touch screen: where a scene of the start waits for a
// tap, drag or swipe, the table below does what the player would do, with what the screen shows and
// the game's public state; nothing of the game's own is skipped.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class Program
{
    // What the host does in each scene during the start, in order: once the thing it waits for is
    // shown and has been for the given seconds (a look, or an animation's length), the action is
    // done (again each second while shown, if so marked).
    static readonly Dictionary<string, (Func<bool> shown, float look, Action act, bool again)[]> Scenes = new Dictionary<string, (Func<bool>, float, Action, bool)[]>
    {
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
        // the results, the player taps continue (it takes input once its animator has reached its
        // Active state) until the scene is left.
        ["HiddenObjectScene"] = new (Func<bool>, float, Action, bool)[]
        {
            (() => NextItem() != null, 5f, () => TapItem(), true),
            (Shown("ContinueButtonPrefab(Clone)"), 6f, () => Tap("ContinueButtonPrefab(Clone)"), true),
        },
        // The case hub: once its case's sprites have loaded (their thumbnails are shown), the player
        // answers any prompt, then opens the task log and taps the task in hand; its clue on the evidence screen starts the analysis or minigame (the analysis
        // is skipped for gems and then collected), until the hub is left for the task's scene. A hub
        // tutorial's shown element directs the tap instead (HubTutorialSteps).
        ["CaseHubScene"] = new (Func<bool>, float, Action, bool)[]
        {
            (() => UnityEngine.Object.FindObjectOfType<Unicorn.Scenes.CaseHub.CaseHubScene>() != null, 2f, () => PlayHub(), true),
        },
        // Each minigame: the player traces its spell along the path shown, closes the first-play
        // popup, plays, and taps continue on the results.
        ["JigsawScene"] = Minigame(() => UnityEngine.Object.FindObjectsOfType<JigsawPieceHolder>().Length > 1, () => JoinPiece()),
        ["RubScene"] = Minigame(() => GameObject.Find("rankLabel") == null, () => Rub()),
        ["CodexScene"] = Minigame(() => GameObject.Find("rankLabel") == null, () => TurnRing()),
        // The beast identification: the player taps the right beast in the book (its card opens as
        // the book's animator enters its selected state), answers the tutorial's popup if one
        // shows, then taps its match button.
        ["BeastIdentificationScene"] = new (Func<bool>, float, Action, bool)[]
        {
            (() => UnityEngine.Object.FindObjectsOfType<BeastUI>().Any(b => b.gameObject.activeInHierarchy), 2f, () => TapBeast(), false),
            (Shown("BeastInfoPanel"), 1f, () => Match(), true),
        },
    };

    static (Func<bool>, float, Action, bool)[] Minigame(Func<bool> playing, Action play)
    {
        return new (Func<bool>, float, Action, bool)[]
        {
            (() => UnityEngine.Object.FindObjectOfType<SpellTemplate>() != null, 1f, () => TraceSpell(), false),
            (Shown("ContinueButton"), 1f, () => Tap("ContinueButton"), false),
            (playing, 1f, play, true),
            (Shown("continueButton"), 2f, () => Tap("continueButton"), true),
        };
    }

    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static float _clockAt;
    static string _scene;
    static float _since, _lastMove, _tappedAt;
    static int _done;
    static bool _starting, _acted;
    static readonly HashSet<string> _tapped = new HashSet<string>();

    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--editor") return EditorMenu.Run(args[1..]);
        string data = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "game-host");
        EngineHost.PersistentDataPath = Path.Combine(data, "persistent");
        EngineHost.TemporaryCachePath = Path.Combine(data, "cache");
        Start();
        Console.WriteLine(Commands);
        string line;
        while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
        {
            if (!Send(line)) break;
        }
        // The game's Application.Quit ends the program as on a device.
        if (EngineHost.QuitRequested) Console.WriteLine("host: the game quit");
        EngineHost.Quit();
        return 0;
    }

    /// <summary>
    /// Loads the Bootstrap scene and runs until the game reaches CaseSelect (a new player plays the
    /// tutorial case through to its close first), or waits for the player (ten seconds with no new
    /// scene, and nothing shown that the host does something with in this one, e.g. a prompt the
    /// start does not answer), or ten minutes pass.
    /// </summary>
    public static void Start()
    {
        _scene = null;
        Clock.Restart();
        _clockAt = Time.realtimeSinceStartup;
        UnityEngine.SceneManagement.SceneManager.LoadScene("BootstrapScene");
        float end = Time.realtimeSinceStartup + 600f;
        _starting = true;
        while (_scene != "CaseSelectScene" && !EngineHost.QuitRequested && Time.realtimeSinceStartup < end && !(!Due() && Time.time - _lastMove >= 10f)) Step();
        _starting = false;
        Run(1f);
    }

    /// <summary>Hands one typed line to the game; false on "quit".</summary>
    public static bool Send(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        // The line's time counts from when it is read: the time spent before it passed on the
        // device's clock with no frame run, so the game's clock takes up from here.
        _clockAt = Time.realtimeSinceStartup - (float)Clock.Elapsed.TotalSeconds;
        switch (words[0])
        {
            case "look":
                Look();
                break;
            case "tap":
                if (words.Length > 1 && At(words[1], out Vector2 point))
                {
                    Console.WriteLine("host: tap " + words[1]);
                    EngineHost.Tap(point);
                }
                else if (words.Length > 1) TapNth(Named(words[1], 1, out float[] n), (int)n[0]);
                Run(0.1f);
                break;
            case "drag":
                if (words.Length > 1) DragFrom(Named(words[1], 2, out float[] d), d[0], d[1]);
                Run(0.1f);
                break;
            case "wait":
                Run(words.Length > 1 && float.TryParse(words[1], out float s) ? s : 1f);
                break;
            case "back":
                EngineHost.PressKey(KeyCode.Escape);
                Run(0.1f);
                break;
            case "pause":
                Pause(words.Length > 1 && float.TryParse(words[1], out float p) ? p : 1f);
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine(Commands);
                break;
        }
        return true;
    }

    const string Commands = "commands: look, tap NAME [N], tap @X,Y, drag NAME DX DY, drag @X,Y DX DY, back, pause SECONDS, wait SECONDS, quit";

    // A screen point typed as "@X,Y" (pixels from the bottom left, as look prints places).
    static bool At(string word, out Vector2 point)
    {
        point = default;
        string[] xy = word.StartsWith("@") ? word.Substring(1).Split(',') : new string[0];
        if (xy.Length != 2 || !float.TryParse(xy[0], out float x) || !float.TryParse(xy[1], out float y)) return false;
        point = new Vector2(x, y);
        return true;
    }

    // An object's place on the screen, as look prints it.
    static string Place(GameObject go)
    {
        return Place(go.transform.position);
    }

    static string Place(Vector3 world)
    {
        if (GUICamera.Instance == null) return "";
        Vector2 p = ScreenPoint(world);
        return " @" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y);
    }

    // An object's name (it may hold spaces) and the count numbers after it (0 where left out).
    static string Named(string words, int count, out float[] numbers)
    {
        numbers = new float[count];
        for (int i = count - 1; i >= 0; i--)
        {
            int space = words.LastIndexOf(' ');
            if (space < 0 || !float.TryParse(words.Substring(space + 1), out numbers[i])) break;
            words = words.Substring(0, space).TrimEnd();
        }
        return words;
    }

    // What the screen shows: the buttons a tap reaches (name, index among those of that name, the
    // first text shown on it or its children), then each text shown (its object's name and the text).
    static void Look()
    {
        var count = new Dictionary<string, int>();
        foreach (tk2dUIItem item in EngineHost.Items())
        {
            count.TryGetValue(item.name, out int n);
            count[item.name] = n + 1;
            TMPro.TextMeshPro text = Array.Find(item.GetComponentsInChildren<TMPro.TextMeshPro>(), t => Visible(t) && (t.transform == item.transform || t.transform.parent == item.transform));
            Console.WriteLine("button: " + item.name + " " + n + (text != null ? " \"" + OneLine(text.text) + "\"" : "") + Place(item.gameObject));
        }
        // Then the other things a touch reaches (an object with a collider and no button, such as a
        // piece to drag): its name, its index among those of its name, its place, and the area its
        // collider covers on the screen, the nearest first (a touch where areas overlap takes it).
        count.Clear();
        foreach (Collider box in UnityEngine.Object.FindObjectsOfType<Collider>().OrderBy(c => c.transform.position.z))
            if (box.enabled && box.gameObject.activeInHierarchy && box.GetComponent<tk2dUIItem>() == null && OnScreen(box.gameObject))
            {
                count.TryGetValue(box.name, out int n);
                count[box.name] = n + 1;
                Vector2 min = ScreenPoint(box.bounds.min), max = ScreenPoint(box.bounds.max);
                Console.WriteLine("object: " + box.name + " " + n + Place(box.gameObject) + " area " + Mathf.RoundToInt(min.x) + "," + Mathf.RoundToInt(min.y) + "-" + Mathf.RoundToInt(max.x) + "," + Mathf.RoundToInt(max.y));
            }
        // Then the path of a spell to trace: where it starts and ends (one stroke from start to end
        // traces it).
        foreach (SpellTemplate spell in UnityEngine.Object.FindObjectsOfType<SpellTemplate>())
            if (spell.isActiveAndEnabled && spell.GetSplinePositions() is Vector3[] path && path.Length > 0)
                Console.WriteLine("spell: " + spell.name + " from" + Place(path[0]) + " to" + Place(path[path.Length - 1]));
        // Then the search item the hint marks: it pulses (its hint animator runs) until it is found.
        foreach (Unicorn.Scenes.HiddenObject.HiddenObjectItem item in UnityEngine.Object.FindObjectsOfType<Unicorn.Scenes.HiddenObject.HiddenObjectItem>())
            if (item.isActiveAndEnabled && !item.GetIsFound() && item.GetComponent<Animator>() is Animator pulse && pulse.enabled && OnScreen(item.gameObject))
                Console.WriteLine("hint: " + item.name + Place(item.gameObject));
        // Then each image shown that the game chose (a sprite set by name, not the blank one its
        // object was made with): its object's name, the image's name and its place.
        foreach (tk2dBaseSprite sprite in UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>())
            if (sprite.isActiveAndEnabled && sprite.color.a > 0f && sprite.CurrentSprite != null && sprite.CurrentSprite.name != sprite.name && OnScreen(sprite.gameObject))
                Console.WriteLine("sprite: " + sprite.name + " \"" + sprite.CurrentSprite.name + "\"" + Place(sprite.gameObject));
        foreach (var button in EngineHost.GuiButtons()) Console.WriteLine("button: " + button.label + " 0" + (button.text != null ? " \"" + button.text + "\"" : ""));
        foreach (TMPro.TextMeshPro text in UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>())
            if (Visible(text)) Console.WriteLine("text: " + text.name + " \"" + OneLine(text.text) + "\"" + Place(text.gameObject));
        foreach (var text in EngineHost.GuiTexts()) Console.WriteLine("text: " + text.name + " \"" + OneLine(text.text) + "\"");
    }

    // A text shown: active, not clear, not empty, and on the screen.
    static bool Visible(TMPro.TextMeshPro text)
    {
        return text.isActiveAndEnabled && text.color.a > 0f && text.text.Trim().Length > 0 && OnScreen(text.gameObject);
    }

    // Whether the object's place is within the screen (in the GUI camera's view).
    static bool OnScreen(GameObject go)
    {
        if (GUICamera.Instance == null) return true;
        Vector2 p = ScreenPoint(go.transform.position);
        return p.x >= 0f && p.x <= Screen.width && p.y >= 0f && p.y <= Screen.height;
    }

    static string OneLine(string text)
    {
        return text.Trim().Replace("\n", " / ");
    }

    // The N-th (from 0) of the buttons of that name that a tap reaches, in the order "look" prints.
    static void TapNth(string name, int n)
    {
        tk2dUIItem item = Array.FindAll(EngineHost.Items(), i => i.name == name).ElementAtOrDefault(n);
        if (item == null)
        {
            // The first of a name may also be a button under an object of that name, or an
            // immediate-mode GUI button; one that takes no tap now (disabled, its collider or the input off) is said so.
            Said(n == 0 && EngineHost.Click(name), name + " " + n);
            return;
        }
        Console.WriteLine("host: tap " + name + " " + n);
        EngineHost.Click(item);
    }

    // A drag by (dx, dy) screen pixels from a typed point ("@X,Y"), or from the place of the first
    // active object of that name on the screen, or else of the first text shown that reads so (as a
    // finger starts on a name in a list).
    static void DragFrom(string name, float dx, float dy)
    {
        if (At(name, out Vector2 point))
        {
            Console.WriteLine("host: drag " + name);
            EngineHost.Drag(point, point + new Vector2(dx, dy));
            return;
        }
        GameObject go = Array.Find(UnityEngine.Object.FindObjectsOfType<GameObject>(), o => o.name == name && OnScreen(o))
            ?? Array.Find(UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>(), t => Visible(t) && OneLine(t.text) == name)?.gameObject;
        if (go == null)
        {
            Console.WriteLine("host: nothing to drag: " + name);
            return;
        }
        Vector2 from = ScreenPoint(go.transform.position);
        Console.WriteLine("host: drag " + name);
        EngineHost.Drag(from, from + new Vector2(dx, dy));
    }

    // The device puts the game in the background: the game is paused, the given seconds pass on
    // the device's clock (in real time: the game reads the device's clock), and it is resumed.
    static void Pause(float seconds)
    {
        Console.WriteLine("host: pause " + seconds + " s");
        EngineHost.ApplicationPause(true);
        Thread.Sleep((int)(seconds * 1000));
        // No frame runs while paused: the game's clock takes up from here.
        _clockAt = Time.realtimeSinceStartup - (float)Clock.Elapsed.TotalSeconds;
        EngineHost.ApplicationPause(false);
        Run(0.1f);
    }

    static Func<bool> Shown(string name)
    {
        return () => GameObject.Find(name) != null;
    }

    static void Tap(string name)
    {
        Said(EngineHost.Click(name), name);
    }

    // What became of a tap on a button: taken, or taken by none.
    static void Said(bool taken, string button)
    {
        Console.WriteLine(taken ? "host: tap " + button : "host: no button took the tap: " + button);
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

    // The case's task in hand: the first of the current case's sequence not yet completed.
    static CMS.CaseElement Task()
    {
        CMS.Case current = MainController.Instance.CaseManager.GetCurrentCase();
        foreach (CMS.CaseElement element in current.CaseFlow)
            if (!MainController.Instance.User.HasCompletedCaseElement(current, element)) return element;
        return null;
    }

    // The named button (a blank object named after its field, at that path) of a panel.
    static void TapChild(Component panel, string button)
    {
        Transform item = panel.transform.Find(button);
        Said(EngineHost.Click(item.GetComponent<tk2dUIItem>()), item.name);
    }

    // What each hub tutorial's elements point at, in the order its controller shows them
    // (Tutorial.CaseHubSceneTutorialController01 to 06): a button of the hub by name, the task in
    // hand's row in the log, its clue's button on the evidence screen, the tutorial popup's
    // continue, a scene to search, or the scene popup's Play.
    static readonly Dictionary<string, string[]> HubTutorialSteps = new Dictionary<string, string[]>
    {
        ["case_hub_01"] = new[] { "MenuLogButton", "task", "clue", "popup", "clue", "clue" },
        ["case_hub_02"] = new[] { "task" },
        ["case_hub_03"] = new[] { "MenuSceneButton", "scene", "PlayButton" },
        ["case_hub_04"] = new[] { "MenuEvidenceButton", "clue" },
        ["case_hub_05"] = new[] { "task" },
        ["case_hub_06"] = new[] { "task" },
    };

    // One move of the player in the case hub.
    static void PlayHub()
    {
        // What a tap starts plays out (a gem trail, a chapter's transition, a scene load) before the next.
        if (Time.time - _tappedAt < 3f || LoadingScreen.IsLoadingStarted() || !Shown("Thumbnails(Clone)")()) return;
        CMS.CaseElement task = Task();
        // The level-up popup and a prompt stand in front of all else, a hub tutorial's mask too.
        if (Shown("LevelUpPopup")())
        {
            _tappedAt = Time.time;
            TapChild(UnityEngine.Object.FindObjectOfType<LevelUpPopupUi>(), "ContinueButton");
            return;
        }
        if (EngineHost.Click("SingleConfirm") || EngineHost.Click("Confirm"))
        {
            _tappedAt = Time.time;
            Console.WriteLine("host: tap confirm");
            return;
        }
        // A hub tutorial's mask over the screen lets through only what its shown element points at;
        // with none shown, the player waits.
        if (UnityEngine.Object.FindObjectsOfType<CollisionMask>().Length > 0)
        {
            var tutorial = UnityEngine.Object.FindObjectOfType<Tutorial.TutorialController>();
            if (tutorial == null || !Tutorial.TutorialView.Instance.IsShowingMessageOrPopup() || !HubTutorialSteps.TryGetValue(tutorial.GetTutorial().Id, out string[] steps)) return;
            _tappedAt = Time.time;
            string step = steps[Array.IndexOf(tutorial.GetTutorial().TutorialElements, tutorial.GetCurrentTutorialElement())];
            if (step == "task") TapTaskRow(task);
            else if (step == "clue") TapClueButton(task);
            else if (step == "popup") TapTutorialPopup();
            else if (step == "scene") TapChild(UnityEngine.Object.FindObjectsOfType<Unicorn.Scenes.CaseHub.HiddenObjectSelectionPanelUI>().First(p => EngineHost.Items().Contains(p.transform.Find("HitArea").GetComponent<tk2dUIItem>())), "HitArea");
            else if (step == "PlayButton") TapChild(UnityEngine.Object.FindObjectOfType<Unicorn.Scenes.CaseHub.HiddenObjectScenePopup>(), "PlayButton");
            else Tap(step);
            return;
        }
        _tappedAt = Time.time;
        // Once begun, the task opens its scene (after the chapter's transition, for some).
        if (MainController.Instance.CaseManager.ActiveCaseElement == task) return;
        if (UnityEngine.Object.FindObjectsOfType<Unicorn.Scenes.CaseHub.CaseHubSceneLogTaskUI>().Length > 0) TapTaskRow(task);
        else if (UnityEngine.Object.FindObjectsOfType<Unicorn.Scenes.CaseHub.CaseHubSceneCluePanelUI>().Length > 0) TapClueButton(task);
        else Tap("MenuLogButton");
    }

    // The row in the log that reads as the task in hand (an analysis's row names its clue).
    static void TapTaskRow(CMS.CaseElement task)
    {
        string clue = task.CaseAction.AnalysisDefinition?.ClueToAnalyse?.Name;
        foreach (var row in UnityEngine.Object.FindObjectsOfType<Unicorn.Scenes.CaseHub.CaseHubSceneLogTaskUI>())
        {
            string text = row.transform.Find("TaskDescription").GetComponent<TMPro.TextMeshPro>().text;
            if (text == task.Description || clue != null && text.Contains(clue))
            {
                TapChild(row, "ActivateTaskButton");
                return;
            }
        }
        Console.WriteLine("host: no task row to tap");
    }

    // The button its clue's panel shows for the task in hand on the evidence screen (finish, skip
    // or start).
    static void TapClueButton(CMS.CaseElement task)
    {
        foreach (string button in new[] { "finish", "skip", "start" })
            foreach (var panel in UnityEngine.Object.FindObjectsOfType<Unicorn.Scenes.CaseHub.CaseHubSceneCluePanelUI>())
                if (panel.IsForThisCaseElement(task) && panel.transform.Find(button + "AnalysisButtonHolder").gameObject.activeInHierarchy)
                {
                    TapChild(panel, button + "AnalysisButtonHolder/" + button + "AnalysisButton");
                    return;
                }
        Console.WriteLine("host: no clue button to tap");
    }

    // The right beast's button in the book, tapped, and the animator entering its selected state.
    static void TapBeast()
    {
        var definition = SessionState.Instance.BeastIdentificationSceneDefinition;
        int right = Array.FindIndex(definition.Beasts, b => b.Beast == definition.CorrectBeast);
        foreach (BeastUI beast in UnityEngine.Object.FindObjectsOfType<BeastUI>())
            if (beast.gameObject.activeInHierarchy && beast.GetButtonIndex() == right)
            {
                Console.WriteLine("host: tap " + beast.name);
                EngineHost.Click(beast.GetComponent<tk2dUIItem>());
            }
    }

    // The tutorial's popup answered first where it shows; then the match button, once.
    static void Match()
    {
        if (Tutorial.TutorialView.Instance.IsShowingPopup()) TapTutorialPopup();
        else if (_tapped.Add("MatchButton")) Tap("MatchButton");
    }

    static void TapTutorialPopup()
    {
        TapChild(UnityEngine.Object.FindObjectOfType<TutorialPopupUI>(), "ContinueButton");
    }

    static Vector2 ScreenPoint(Vector3 world)
    {
        return GUICamera.Instance.GetCamera().WorldToScreenPoint(world);
    }

    // The spell traced in one stroke from the start of its path to its end.
    static void TraceSpell()
    {
        Vector3[] path = UnityEngine.Object.FindObjectOfType<SpellTemplate>().GetSplinePositions();
        Console.WriteLine("host: trace the spell");
        EngineHost.Drag(ScreenPoint(path[0]), ScreenPoint(path[path.Length - 1]));
    }

    // The jigsaw piece on top, dragged so that its picture (lifted while held) lands on a neighbour's.
    static void JoinPiece()
    {
        JigsawPieceHolder[] holders = UnityEngine.Object.FindObjectsOfType<JigsawPieceHolder>();
        JigsawPieceHolder top = holders[0], next = null;
        foreach (JigsawPieceHolder h in holders) if (h.transform.position.z < top.transform.position.z) top = h;
        foreach (JigsawPieceHolder h in holders) if (h != top && JigsawPieceUtils.AreHoldersConnected(top.GetJigsawPieceDefinitions(), h.GetJigsawPieceDefinitions())) next = h;
        Vector3 grab = top.GetComponentInChildren<JigsawPiece>().GetWorldPositionOfColliderCenter();
        Console.WriteLine("host: drag a piece");
        EngineHost.Drag(ScreenPoint(grab), ScreenPoint(grab + next.transform.position - top.transform.position - top.transform.rotation * new Vector3(-0.05f, 0.05f)));
    }

    // Strokes across the middle of the rub.
    static void Rub()
    {
        Vector2 centre = ScreenPoint(Vector3.zero);
        Console.WriteLine("host: rub");
        for (int i = 0; i < 10; i++)
        {
            EngineHost.Drag(centre, centre + new Vector2(20f, 0f));
            EngineHost.RunFrames(3);
        }
    }

    // A swipe a sixth of a turn anticlockwise along the middle of the first ring not lit (radii 1.3 to 3.96).
    static void TurnRing()
    {
        for (int ring = 0; ring < 3; ring++)
            if (GameObject.Find("ImageHighlights" + ring) == null)
            {
                float r = 1.3f + (ring + 0.5f) * (3.96f - 1.3f) / 3f;
                Console.WriteLine("host: swipe ring " + ring);
                EngineHost.Drag(ScreenPoint(new Vector3(r, 0f)), ScreenPoint(Quaternion.Euler(0f, 0f, 60f) * new Vector3(r, 0f)));
                return;
            }
    }

    // Runs the player loop for the given simulated seconds.
    static void Run(float seconds)
    {
        for (int frame = 0; frame < seconds / EngineHost.FrameTime && !EngineHost.QuitRequested; frame++) Step();
    }

    // Whether the thing the host's next action in the current scene waits for is shown.
    static bool Due()
    {
        return Scenes.TryGetValue(_scene ?? "", out var acts) && _done < acts.Length && acts[_done].shown();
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
