// The example host: builds the world, then reads commands from stdin (see the README).
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor.Example
{
    internal static class Program
    {
        /// <summary>
        /// Each input line is one command; a failing command is caught and printed, so the session
        /// carries on. Most commands then run one engine frame so their effects show before the
        /// next command. End of input and "quit" both destroy the mod object.
        /// </summary>
        static void Main()
        {
            var world = new World(Directory.GetCurrentDirectory());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Words split on spaces; "a quoted text" stays one word.
                var parts = System.Text.RegularExpressions.Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
                // A blank or all-space line yields no matches and is skipped, so parts[0] below
                // always exists.
                if (parts.Length == 0) continue;
                try
                {
                    switch (parts[0])
                    {
                        // "frames" with no count runs one frame, and "frames 5" runs five; a count
                        // that is not a number throws a FormatException, which the catch below
                        // reports.
                        case "frames": for (int i = 0; i < (parts.Length > 1 ? int.Parse(parts[1]) : 1); i++) EngineLoop.Frame(); break;
                        // The hover target is whatever GameObject.Find gives for that name; with
                        // no name, parts[1] throws and the catch reports it.
                        case "look": world.Player.m_hovering = GameObject.Find(parts[1]); break;
                        case "key": Input.Tap(Enum.Parse<KeyCode>(parts[1])); EngineLoop.Frame(); break;
                        // The key stays held across exactly the given number of frames and is
                        // released afterwards, with no extra frame run after the release.
                        case "hold": var held = Enum.Parse<KeyCode>(parts[1]); Input.Hold(held, true); for (int i = 0; i < int.Parse(parts[2]); i++) EngineLoop.Frame(); Input.Hold(held, false); break;
                        // The rest of the line is joined back with spaces, so "click Save changes"
                        // needs no quotes.
                        case "click": Click(string.Join(" ", parts.Skip(1))); EngineLoop.Frame(); break;
                        case "set": Set(parts[1], string.Join(" ", parts.Skip(2))); EngineLoop.Frame(); break;
                        case "show": Show(world); break;
                        // The listing covers every ItemDrop named "...(Clone)" that exists at this
                        // point, so drops from an earlier destroy are listed again.
                        case "destroy": GameObject.Find(parts[1]).GetComponent<WearNTear>().Destroy(null, false); foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) if (d.name.EndsWith("(Clone)")) Console.WriteLine("dropped " + d.name + " x" + d.m_itemData.m_stack); break;
                        case "hook": Console.WriteLine("hook " + parts[1] + " -> " + TestLabSupport.Call(parts[1], parts.Skip(2).ToArray())); break;
                        // Returning here skips the Destroy after the loop, so the mod is destroyed
                        // only once.
                        case "quit": UnityEngine.Object.Destroy(world.Mod); return;
                        default: Console.WriteLine("unknown command: " + parts[0]); break;
                    }
                }
                catch (Exception e) { Console.WriteLine(parts[0] + " failed: " + e.GetType().Name + ": " + e.Message); }
            }
            UnityEngine.Object.Destroy(world.Mod);
        }

        static void Click(string text)
        {
            // The button's text must match exactly, and the button and all its ancestors must be
            // displayed; Click returning false is printed as "disabled".
            var button = KyUi.Root?.Descendants().OfType<Button>().FirstOrDefault(b => b.text == text && Shown(b))
                ?? throw new InvalidOperationException("no button '" + text + "'");
            Console.WriteLine("click '" + text + "': " + (button.Click() ? "done" : "disabled"));
        }

        /// <summary>
        /// A null element counts as shown, which ends the walk at the root; any ancestor with
        /// display None hides the element.
        /// </summary>
        internal static bool Shown(VisualElement e) => e == null || (e.style.display != DisplayStyle.None && Shown(e.parent));

        static void Set(string name, string value)
        {
            // A match on element name wins. Otherwise it looks for a label with that text and
            // takes the first Slider or TextField under the label's parent, so a Toggle can be
            // reached only by name.
            var field = KyUi.Root?.Descendants().FirstOrDefault(e => e.name == name)
                ?? KyUi.Root?.Descendants().OfType<Label>().Where(l => l.text == name).Select(l => l.parent.Descendants().FirstOrDefault(c => c is Slider || c is TextField)).FirstOrDefault(x => x != null) ?? throw new InvalidOperationException("no control '" + name + "'");
            // A slider takes invariant-culture numbers such as "0.5", and a toggle takes "true" or
            // "false"; any other control type is left unchanged.
            if (field is TextField t) t.value = value;
            else if (field is Slider s) s.value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            else if (field is Toggle g) g.value = bool.Parse(value);
        }

        static void Show(World world)
        {
            Console.WriteLine("== window");
            if (KyUi.Root != null) Print(KyUi.Root, 0);
            // zdo stays null once the chest is gone, so the colour and edit-lock fields below
            // print blank.
            var zdo = world.Chest != null ? world.Chest.GetComponent<ZNetView>()?.GetZDO() : null;
            Console.WriteLine("== chest " + (world.Chest != null ? "colours '" + zdo?.GetString(ChestDecor.Features.Decoration.Infrastructure.ChestDecorator.ZdoKey) + "'" : "gone"));
            if (world.Chest != null)
            {
                foreach (var r in world.Chest.GetComponentsInChildren<Renderer>())
                    foreach (var m in r.sharedMaterials)
                        Console.WriteLine("  " + r.name + " " + m.name + " #" + ColorUtility.ToHtmlStringRGB(m.color) + (m.mainTexture is Texture2D t ? " texture " + string.Join(" ", t.GetPixels().Distinct().Select(ColorUtility.ToHtmlStringRGB)) : ""));
                // The attachments are found by the "ChestDecor_" prefix that AttachVisuals.Build
                // gives its holders.
                foreach (var t in world.Chest.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("ChestDecor_")))
                    Console.WriteLine("  attached " + t.name + " at " + t.localPosition + " " + t.localEulerAngles + " x" + t.localScale.x);
            }
            Console.WriteLine("== hover " + world.Player.m_hovering?.GetComponent<Container>()?.GetHoverText().Replace("\n", " | "));
            Console.WriteLine("== menu " + (Menu.IsVisible() ? "open" : "closed") + ", edit lock " + zdo?.GetLong(ChestDecor.Features.Decoration.Infrastructure.ChestEditLock.LockIdKey));
            Console.WriteLine("== inventory");
            foreach (var item in world.Player.GetInventory().m_inventory) Console.WriteLine("  " + item.m_shared.m_name + " x" + item.m_stack);
            var cam = GameCamera.instance.transform;
            Console.WriteLine("== camera " + cam.position + " " + cam.rotation.eulerAngles);
        }

        static void Print(VisualElement e, int depth)
        {
            Console.WriteLine(new string(' ', depth * 2) + e.GetType().Name + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name)
                + (string.IsNullOrEmpty(e.DebugText) ? "" : " '" + e.DebugText + "'") + (e.enabledInHierarchy ? "" : " (disabled)") + (e.style.display == DisplayStyle.None ? " (hidden)" : ""));
            // Children of a hidden element are not printed.
            if (e.style.display != DisplayStyle.None) foreach (var c in e.Children()) Print(c, depth + 1);
        }
    }
}
