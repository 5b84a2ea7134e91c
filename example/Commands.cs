// The start's typed commands, one a line; the tests drive the game through the same calls.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Each command line is turned into input for the engine, followed by a tick. The static mouse
/// position is the only state kept between calls.
/// </summary>
public static class Commands
{
    /// <summary>
    /// Set by mouse, drag and drop, and read by key and press. It starts at (0, 0) until one of
    /// those three commands sets it.
    /// </summary>
    private static Vector2 _mouse;

    /// <summary>
    /// Returns text to print, or null. An empty or all-blank line returns null at once. Every input
    /// command ticks the engine once after queueing its input, wait runs whole seconds instead, and
    /// show returns the dump without ticking.
    /// </summary>
    public static string Run(string line)
    {
        // RemoveEmptyEntries drops the empty words that repeated spaces would make, so "  key   W
        // " gives ["key", "W"].
        string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }
        string rest = string.Join(" ", parts.Skip(1));
        switch (parts[0])
        {
            case "key":
                KeyCode key = Key(rest);
                Input.Press(key);
                // Subtracting Mouse0 gives the button number: Mouse0 is 0, Mouse1 is 1 and Mouse2
                // is 2.
                if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse2)
                {
                    // A mouse button also clicks the interface under the mouse.
                    GUIHost.QueueMouseClick(_mouse, key - KeyCode.Mouse0);
                }
                EngineHost.Tick();
                break;
            case "hold":
                Input.Hold(Key(rest));
                EngineHost.Tick();
                break;
            case "release":
                Input.Release(Key(rest));
                EngineHost.Tick();
                break;
            case "click":
            case "dclick":
                (string text, int index) = TextAndIndex(parts);
                if (parts[0] == "click")
                {
                    GUIHost.QueueClick(text, index);
                }
                else
                {
                    // dclick needs the element itself, so it takes the index-th element (counting
                    // from 0) whose text matches exactly. It then queues a click count of 2 at
                    // that element's centre.
                    var found = GUIHost.Screen.Where(e => e.Text == text).Skip(index).FirstOrDefault();
                    if (found == null)
                    {
                        return "no such element: " + text;
                    }
                    GUIHost.QueueMouseClick(found.Rect.center, 0, 2);
                }
                EngineHost.Tick();
                // Checked only after the tick, because a queued click is handled during the tick;
                // dclick has already reported a missing element above.
                if (parts[0] == "click" && !GUIHost.LastClickHandled)
                {
                    return "no such button: " + text;
                }
                break;
            case "mouse":
                // Coordinates are the second and third words; if either is missing, the array
                // index throws.
                _mouse = new Vector2(Number(parts[1]), Number(parts[2]));
                GUIHost.MousePosition = _mouse;
                EngineHost.Tick();
                break;
            case "press":
                GUIHost.QueueMouseDown(_mouse);
                EngineHost.Tick();
                break;
            case "drag":
                _mouse = new Vector2(Number(parts[1]), Number(parts[2]));
                GUIHost.MousePosition = _mouse;
                GUIHost.QueueMouseDrag(_mouse);
                EngineHost.Tick();
                break;
            case "drop":
                _mouse = new Vector2(Number(parts[1]), Number(parts[2]));
                GUIHost.MousePosition = _mouse;
                GUIHost.QueueMouseUp(_mouse);
                EngineHost.Tick();
                break;
            case "type":
                // The field index comes first, and the remaining words are rejoined with single
                // spaces, so runs of spaces in the typed text collapse to one.
                GUIHost.SetTextField(int.Parse(parts[1]), string.Join(" ", parts.Skip(2)));
                EngineHost.Tick();
                break;
            case "slide":
                GUIHost.SetSlider(int.Parse(parts[1]), Number(parts[2]));
                EngineHost.Tick();
                break;
            case "look":
                Input.Look(Number(parts[1]), Number(parts[2]));
                EngineHost.Tick();
                break;
            case "wait":
                EngineHost.RunSeconds(Number(parts[1]));
                break;
            case "show":
                return GUIHost.Dump();
            default:
                return "unknown command: " + parts[0];
        }
        return null;
    }

    private static (string, int) TextAndIndex(string[] parts)
    {
        // The last word counts as an index only when there are at least three words. "click Save
        // 2" gives ("Save", 2), while "click 2" gives ("2", 0).
        if (parts.Length > 2 && int.TryParse(parts[parts.Length - 1], out int index))
        {
            return (string.Join(" ", parts.Skip(1).Take(parts.Length - 2)), index);
        }
        return (string.Join(" ", parts.Skip(1)), 0);
    }

    private static KeyCode Key(string name)
    {
        // The name is matched ignoring case, so "key w" gives KeyCode.W; an unknown name makes
        // Enum.Parse throw.
        return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }

    private static float Number(string text)
    {
        // The invariant culture makes "0.5" parse with a dot whatever the machine's locale.
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
