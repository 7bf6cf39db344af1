// The host's part that the Unity player plays: runs the frame loop on the stand-in engine, takes a
// person's commands from standard input (one a frame) and prints the screen as text.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Game
{
    public const string Help = "commands: click NAME [N] | type NAME TEXT | key KEY | wait SECONDS | net off | net on | show | quit";

    /// <summary>
    /// Sets the loader before anything loads, since LoadFirstScene builds the scene through
    /// EngineHost.SceneLoader; Reset first destroys whatever a previous game left behind.
    /// </summary>
    public static void Start()
    {
        EngineHost.SceneLoader = Scenes.Build;
        EngineHost.Reset();
        EngineHost.LoadFirstScene("Splash");
    }

    /// <summary>Lets the game run for the given seconds of real time.</summary>
    public static void Run(double seconds)
    {
        // The do-while runs at least one frame even for zero seconds, and stops early once Step
        // reports that the application has quit. Each frame also sleeps 15 ms, so one second gives
        // at most about 66 frames.
        var clock = Stopwatch.StartNew();
        do
        {
            if (!EngineHost.Step()) return;
            Thread.Sleep(15);
        } while (clock.Elapsed.TotalSeconds < seconds);
    }

    /// <summary>Carries out one command; false when it is quit.</summary>
    public static bool Do(string line)
    {
        // A count of 3 keeps everything after the second word together: "type Name hello world"
        // gives "type", "Name" and "hello world", so typed text may hold spaces.
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        // With no second word the name is empty, so wait falls back to 1 second and net turns the
        // network on.
        string name = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "click":
                // Candidates are the shown, interactable buttons of that name that no later
                // blocking canvas group covers. They come in the depth-first order of Visible.
                var buttons = Visible().Select(go => go.GetComponent<Button>())
                    .Where(b => b != null && b.name == name && b.interactable && !Covered(b.gameObject)).ToList();
                // N counts from 1 in that order. Without a numeric N the last match is taken, the
                // one drawn on top. "click ok 2" picks buttons[1]; "click ok 0" gives -1 and only
                // prints the message.
                int index = words.Length > 2 && int.TryParse(words[2], out int n) ? n - 1 : buttons.Count - 1;
                if (index < 0 || index >= buttons.Count) Console.WriteLine("No active, interactable button " + name);
                else buttons[index].onClick.Invoke();
                break;
            case "type":
                // The last shown object of that name wins, so a popup drawn over the scene is
                // found before a field of the same name beneath it. A dropdown needs an integer,
                // and other text falls through to the message.
                GameObject target = Visible().LastOrDefault(go => go.name == name);
                string text = words.Length > 2 ? words[2] : "";
                if (target?.GetComponent<InputField>() is InputField field) field.text = text;
                else if (target?.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown && int.TryParse(text, out int value)) dropdown.value = value;
                else Console.WriteLine("No active input field or dropdown " + name);
                break;
            case "key":
                // Parsing ignores case, so "escape" finds KeyCode.Escape. Step releases input at
                // the end of each frame, so the key counts as pressed for one frame.
                if (Enum.TryParse(name, true, out KeyCode key)) UnityEngine.Input.Press(key);
                else Console.WriteLine("No key " + name);
                break;
            case "wait":
                // The invariant culture makes "0.5" mean half a second on any locale. An
                // unreadable or missing number waits 1 second.
                Run(double.TryParse(name, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 1);
                break;
            case "net":
                // Only the word "off" cuts the network; any other word, or none, restores it.
                Application.internetReachability = name == "off" ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
                break;
            case "show":
                Console.Write(Screen());
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine(Help);
                break;
        }
        return true;
    }

    /// <summary>What a person would see: the shown objects, one a line, with their state.</summary>
    public static string Screen()
    {
        var screen = new StringBuilder("== " + EngineHost.Scene + " ==\n");
        foreach (GameObject root in EngineHost.Roots) Describe(root, 0, screen);
        return screen.ToString();
    }

    /// <summary>
    /// A hidden object hides its whole subtree, because Shown returns nothing for it and never
    /// visits its children.
    /// </summary>
    static System.Collections.Generic.IEnumerable<GameObject> Visible() =>
        EngineHost.Roots.SelectMany(Shown);

    static System.Collections.Generic.IEnumerable<GameObject> Shown(GameObject go) =>
        IsShown(go) ? new[] { go }.Concat(go.transform.Cast<Transform>().SelectMany(t => Shown(t.gameObject))) : Enumerable.Empty<GameObject>();

    // A canvas group that blocks raycasts catches the taps on what lies before it, even when it is
    // faded out.
    static bool Covered(GameObject go)
    {
        // Tree lists objects in draw order, parents before children and earlier siblings first,
        // with hidden objects included. Whatever follows go in that list is drawn over it, its own
        // descendants too. A blocking group counts while its object is active, whatever its alpha.
        var drawn = EngineHost.Roots.SelectMany(EngineHost.Tree).ToList();
        return drawn.Skip(drawn.IndexOf(go) + 1).Any(o => o.activeInHierarchy && o.GetComponent<CanvasGroup>() is CanvasGroup group && group.blocksRaycasts);
    }

    /// <summary>
    /// Both the x and the y scale must be zero to hide the object. A CanvasGroup is checked only on
    /// the object itself, since a faded parent has already stopped the walk.
    /// </summary>
    static bool IsShown(GameObject go) =>
        go.activeInHierarchy && !(go.transform.localScale.x == 0 && go.transform.localScale.y == 0)
        && !(go.GetComponent<CanvasGroup>() is CanvasGroup group && group.alpha <= 0.01f);

    static void Describe(GameObject go, int depth, StringBuilder screen)
    {
        if (!IsShown(go)) return;
        // Two spaces of indent per level of depth.
        screen.Append(new string(' ', depth * 2)).Append(go.name);
        if (go.GetComponent<Button>() is Button b) screen.Append(b.interactable ? " [button]" : " [button, disabled]");
        if (go.GetComponent<Text>() is Text text) screen.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
        if (go.GetComponent<TMP_Text>() is TMP_Text tmp) screen.Append(" \"").Append(tmp.text.Replace("\n", "\\n")).Append('"');
        // A password field prints one star per character, so "abc" shows as "***".
        if (go.GetComponent<InputField>() is InputField input)
            screen.Append(" input \"").Append(input.contentType == InputField.ContentType.Password ? new string('*', input.text.Length) : input.text).Append('"');
        if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown) screen.Append(" dropdown ").Append(dropdown.value);
        if (go.GetComponent<Slider>() is Slider slider) screen.Append(" slider ").Append(slider.value.ToString("0.00"));
        if (go.GetComponent<Image>() is Image image)
        {
            if (image.sprite) screen.Append(" sprite ").Append(image.sprite.name);
            // Fill is printed only when it is not full, e.g. " fill 0.25" for a quarter.
            if (image.fillAmount != 1f) screen.Append(" fill ").Append(image.fillAmount.ToString("0.00"));
            if (image.material) Material(image.material, screen);
        }
        if (go.GetComponent<Renderer>() is Renderer renderer)
            foreach (Material material in renderer.materials) Material(material, screen);
        if (go.transform.eulerAngles != Vector3.zero) screen.Append(" rotation ").Append(go.transform.eulerAngles);
        if (go.transform.localScale != Vector3.one) screen.Append(" scale ").Append(go.transform.localScale);
        screen.Append('\n');
        foreach (Transform child in go.transform) Describe(child.gameObject, depth + 1, screen);
    }

    /// <summary>
    /// Floats print with at most two decimals and no trailing zeros (0.5 as "0.5", 2 as "2").
    /// Engine objects print by name, and any other value through its own ToString.
    /// </summary>
    static void Material(Material material, StringBuilder screen) =>
        screen.Append(" material ").Append(material.name).Append(" {")
            .Append(string.Join(", ", material.values.Select(v => v.Key + "=" + (v.Value is float f ? f.ToString("0.##") : v.Value is UnityEngine.Object o ? o.name : v.Value))))
            .Append('}');

    static void Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.WriteLine(Help);
        // Reading runs on its own thread so that a blocked ReadLine never holds up frames. As a
        // background thread it does not keep the process alive.
        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            // At the end of input, CompleteAdding lets IsCompleted turn true once every queued
            // line has been taken.
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        Start();
        // Each command comes before its frame, and the first waits a moment for input given before
        // the start (piped in, or typed during the build), so that it comes before the first frame.
        int firstWait = 500;
        do
        {
            // At most one command is taken per frame. Only the first try waits, up to 500 ms;
            // later ones return at once when nothing is queued.
            if (commands.TryTake(out string line, firstWait) && !Do(line)) break;
            // With piped input the loop ends as soon as the last line is taken, before another
            // frame runs. A script therefore needs a closing wait to see what its last command
            // caused.
            if (commands.IsCompleted) break;
            firstWait = 0;
            Thread.Sleep(15);
        } while (EngineHost.Step());
        // Reset destroys every object, which sends OnDestroy to their scripts. GS starts an async
        // socket disconnect there that Reset does not wait for, and the pause leaves such work
        // time to run before the process ends.
        EngineHost.Reset();
        Thread.Sleep(200);
    }
}
