// Stand-in for the core library (named KydlCore and FensaroCore in ChestDecor): the settings hub,
// the window host on the UIElements root, and the registry of items that other mods add.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    /// <summary>One mod's page in the settings hub.</summary>
    public sealed class KyTab
    {
        public string ModId { get; internal set; }
        public string Id { get; internal set; }
        public string Title { get; internal set; }
        public int Order { get; internal set; }
        public Func<VisualElement> Build { get; internal set; }
    }

    /// <summary>The settings hub: one title per mod and its tabs.</summary>
    public static class KyHub
    {
        static readonly List<KyTab> Tabs = new List<KyTab>();
        static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();

        public static void SetModTitle(string modId, string title, Sprite icon) { Titles[modId] = title; }

        public static KyTab AddTab(string modId, string id, string title, Func<VisualElement> build, int order)
        {
            RemoveTab(modId, id);
            var tab = new KyTab { ModId = modId, Id = id, Title = title, Build = build, Order = order };
            Tabs.Add(tab);
            return tab;
        }

        public static void RemoveTab(string modId, string id) => Tabs.RemoveAll(t => t.ModId == modId && t.Id == id);
        public static bool HasTab(string modId, string id) => Tabs.Any(t => t.ModId == modId && t.Id == id);

        /// <summary>A page with a row per entry of the file: its key and a field that sets its value.</summary>
        public static VisualElement ConfigEntries(ConfigFile config, params string[] sections)
        {
            var page = new VisualElement { name = "config-entries" };
            foreach (var group in config.Keys.Where(d => sections.Length == 0 || sections.Contains(d.Section)).GroupBy(d => d.Section))
            {
                page.Add(UiControls.Heading(group.Key));
                foreach (var def in group)
                {
                    var entry = config[def];
                    var field = new TextField { name = def.Section + "/" + def.Key, value = entry.GetSerializedValue() };
                    field.RegisterValueChangedCallback(e => entry.SetSerializedValue(e.newValue));
                    page.Add(UiControls.Row(def.Key, field));
                }
            }
            return page;
        }
    }

    /// <summary>An open window of the core's UI.</summary>
    public sealed class KyWindow
    {
        internal string Owner, Id;
        internal Action OnClosed;
        public VisualElement Element { get; internal set; }
        public bool IsOpen { get; internal set; }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Element.RemoveFromHierarchy();
            KyUi.Windows.Remove(this);
            OnClosed?.Invoke();
        }
    }

    /// <summary>Hosts windows on the UI root; the core plug-in closes the top one on Escape.</summary>
    public static class KyUi
    {
        internal static readonly List<KyWindow> Windows = new List<KyWindow>();

        /// <summary>The panel's root, set up by the core plug-in; null until then.</summary>
        public static VisualElement Root { get; internal set; }
        public static bool AnyOpen => Windows.Count > 0;

        public static bool IsOpen(string owner, string id) => Windows.Any(w => w.Owner == owner && w.Id == id);

        /// <summary>Builds and shows a window, replacing one of the same owner and id; null without a root.</summary>
        public static KyWindow Open(string owner, string id, Func<VisualElement> build, Action onClosed)
        {
            if (Root == null) return null;
            Windows.FirstOrDefault(w => w.Owner == owner && w.Id == id)?.Close();
            var window = new KyWindow { Owner = owner, Id = id, OnClosed = onClosed, Element = build(), IsOpen = true };
            Root.Add(window.Element);
            Windows.Add(window);
            return window;
        }

        /// <summary>Closes the window opened last; false when none is open.</summary>
        public static bool CloseTop()
        {
            if (Windows.Count == 0) return false;
            Windows[Windows.Count - 1].Close();
            return true;
        }
    }
}

namespace KydlCore.Features.Items.Contracts
{
    public enum KyKind { Item, Piece }

    /// <summary>A prefab another mod registered with the core.</summary>
    public sealed class KyItemEntry
    {
        public object PrefabObject { get; set; }
        public string ModGuid { get; set; }
        public string ModName { get; set; }
        public string Source { get; set; }
        public KyKind Kind { get; set; }
    }

    /// <summary>The items other mods registered; empty until one does.</summary>
    public static class KyItems
    {
        static readonly List<KyItemEntry> Entries = new List<KyItemEntry>();
        static readonly HashSet<string> UserGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static IReadOnlyList<KyItemEntry> All => Entries;
        public static bool Ready { get; private set; }

        public static void Register(KyItemEntry entry) { Entries.Add(entry); if (!string.IsNullOrEmpty(entry.ModGuid)) UserGuids.Add(entry.ModGuid); }
        internal static void MarkReady() { Ready = true; }

        /// <summary>Whether the GUID belongs to a mod that registered items.</summary>
        public static bool IsUserGuid(string guid) => !string.IsNullOrEmpty(guid) && UserGuids.Contains(guid);
    }
}
