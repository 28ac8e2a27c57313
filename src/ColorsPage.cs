/*
 * Keeps two colour maps for the chest being edited, keyed by part: the saved map read from the
 * chest, and a working copy that every pick, reset and mode change edits. Open builds both maps
 * and a ColorsView, and the view calls back through the IColorsActions methods. Each change
 * redraws the rows, the mode buttons and the unsaved marker through ShowAll, and LiveApply may
 * also show the working map on the chest through Decor.Apply. Only Save calls Decor.Save, after
 * ChestDecorUI.CanWriteToChest, and only a successful save makes the saved map match the working
 * one. One static instance lives from Open to Close; Refresh does nothing outside that span.
 */
using System;
using System.Collections.Generic;
using ChestDecor.Ui;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor
{
    /// <summary>
    /// The Colours tab: part list, colour picker and mode switch. The view markup lives in
    /// <see cref="ColorsView"/> (Core's toolkit); here is what a choice DOES.
    /// </summary>
    internal sealed class ColorsPage : IColorsActions
    {
        /// <summary>
        /// Caps the number of listed parts. With 14 colourable parts, _count becomes 10 and parts
        /// 10 to 13 are neither listed nor selectable, yet any colour they already have stays in
        /// the working map and goes through Apply and Save with the rest.
        /// </summary>
        const int MaxRows = 10;
        static ColorsPage _page;

        /// <summary>
        /// Keyed by slot key. A part with no entry shows its OriginalColor and is not marked
        /// custom.
        /// </summary>
        Dictionary<string, PartColor> _saved = new Dictionary<string, PartColor>();
        Dictionary<string, PartColor> _working = new Dictionary<string, PartColor>();

        ColorsView _view;
        /// <summary>
        /// Mode a part gets when it is first coloured, used while it has no colour of its own.
        /// </summary>
        ColorMode _pendingMode;
        /// <summary>
        /// Index into Decor.Slots, kept between 0 and _count - 1 by Select; it stays 0 on a chest
        /// with no parts.
        /// </summary>
        int _selected;
        int _count;

        /// <summary>The chest being decorated. It lives on the editor session.</summary>
        static ChestDecorator Decor => ChestDecorUI.Decor;

        ChestDecorator.Slot SelectedSlot => Decor.Slots[_selected];

        /// <summary>How the selected part's colour goes on - its own, when it already has one.</summary>
        ColorMode CurrentMode
        {
            get
            {
                // _count is tested first so SelectedSlot is never read on a chest with no parts,
                // where Slots[0] would not exist.
                return _count > 0 && _working.TryGetValue(SelectedSlot.Key, out PartColor p) ? p.Mode : _pendingMode;
            }
        }

        internal static void Open(ChestDecorator decor, VisualElement page)
        {
            var state = new ChestDecorPageState(decor);

            _page = new ColorsPage();
            _page._saved = state.Saved;
            _page._working = ChestColorData.Clone(state.Saved);
            // Starts from the mode of a colour already saved on the chest, so new colours match
            // it; otherwise the configured default is used.
            _page._pendingMode = state.FirstMode ?? ModSettings.DefaultMode.Value;

            _page._count = Mathf.Min(decor.Slots.Count, MaxRows);
            if (decor.Slots.Count > MaxRows)
            {
                ModLog.Warn("Chest has " + decor.Slots.Count + " colourable parts, only the first " + MaxRows + " are shown.");
            }

            // The picker's starting colour; it is white only when the chest has no colourable
            // part.
            Color initial = _page._count > 0 ? _page.ColorOf(0) : Color.white;
            _page._view = new ColorsView(page, ChestDecorUI.T, _page, "#" + ColorUtility.ToHtmlStringRGB(initial));

            _page.Select(0);
            ModLog.Verbose("ColorsPage: opened (" + _page._count + " part(s), " + _page._saved.Count + " saved colour(s), new parts get " + _page._pendingMode + ")");
        }

        internal static void Close()
        {
            _page = null;
        }

        /// <summary>Redraws the part list and header of an open page from its working set.</summary>
        internal static void Refresh()
        {
            _page?.ShowAll();
        }

        Color ColorOf(int index)
        {
            var slot = Decor.Slots[index];
            return _working.TryGetValue(slot.Key, out PartColor p) ? p.Rgb : slot.OriginalColor;
        }

        /// <summary>Redraws the part rows, the mode buttons and the save state.</summary>
        void ShowAll()
        {
            var rows = new List<PartRowData>();
            for (int i = 0; i < _count; i++)
            {
                var part = Decor.Slots[i];
                rows.Add(new PartRowData { Name = part.DisplayName, Color = ColorOf(i), Custom = _working.ContainsKey(part.Key) });
            }

            _view.ShowParts(rows, _selected);
            _view.ShowMode(CurrentMode == ColorMode.Full);
            // Marks unsaved changes whenever the working map differs from the saved one; a
            // successful Save or a Revert makes them equal again.
            _view.ShowStatus(!ChestColorData.SameColors(_working, _saved));
        }

        /// <summary>
        /// Selects a part and loads its colour into the picker.
        /// </summary>
        void Select(int index)
        {
            if (Decor == null)
            {
                return;
            }

            // An out-of-range index is clamped, so 12 with 10 parts selects 9; with no parts the
            // picker is left unchanged.
            _selected = _count > 0 ? Mathf.Clamp(index, 0, _count - 1) : 0;
            if (_count > 0)
            {
                _view.ShowColor(ColorOf(_selected));
            }
            ShowAll();
        }

        /// <summary>
        /// Shows the current working set on the chest, if live preview is on. Called after every change.
        /// </summary>
        void LiveApply(string why)
        {
            if (!ModSettings.LivePreview.Value)
            {
                return;
            }

            Decor.Apply(_working);
            ModLog.Verbose("ColorsPage: live preview applied (" + why + ")");
        }

        public void SelectPart(int index)
        {
            ModLog.Verbose("ColorsPage: part " + index + " selected");
            Select(index);
        }

        public void ResetPart(int index)
        {
            if (Decor == null || index < 0 || index >= _count)
            {
                return;
            }

            bool removed = _working.Remove(Decor.Slots[index].Key);
            ModLog.Verbose("ColorsPage: part " + index + " reset (" + (removed ? "custom colour dropped" : "had no custom colour") + ")");
            LiveApply("reset");
            // Re-selecting the reset part reloads the picker, which now shows the part's original
            // colour; any other row only needs a redraw.
            if (index == _selected)
            {
                Select(index);
            }
            else
            {
                ShowAll();
            }
        }

        /// <summary>Applies the picked colour to the selected part and shows it on the chest.</summary>
        public void ColorPicked(Color c)
        {
            if (Decor == null || _count == 0)
            {
                return;
            }

            // Alpha is forced opaque before the colour is stored.
            c.a = 1f;
            _working[SelectedSlot.Key] = new PartColor(c, CurrentMode);
            ModLog.Verbose("ColorsPage: part " + _selected + " colour #" + ColorUtility.ToHtmlStringRGB(c) + " (" + CurrentMode + ")");
            ShowAll();
            LiveApply("colour");
        }

        public void ModeClicked(bool full)
        {
            if (Decor == null || _count == 0)
            {
                return;
            }

            var mode = full ? ColorMode.Full : ColorMode.Tint;

            _pendingMode = mode;
            // Only a part that already has a colour changes here, and the updated value is stored
            // back under its key. An uncoloured part just keeps the mode in _pendingMode for its
            // first colour, so the live preview runs only when a stored mode actually changed.
            if (_working.TryGetValue(SelectedSlot.Key, out PartColor p) && p.Mode != mode)
            {
                p.Mode = mode;
                _working[SelectedSlot.Key] = p;
                LiveApply("mode");
            }

            ModLog.Verbose("ColorsPage: mode " + mode + " for part " + _selected);
            ShowAll();
        }

        public void ModeToAll()
        {
            if (Decor == null || _count == 0)
            {
                return;
            }

            var mode = CurrentMode;

            _pendingMode = mode;
            // The keys are copied to a list first, because writing to a dictionary while
            // enumerating its own key collection can throw. Parts without a colour are not
            // touched.
            foreach (string key in new List<string>(_working.Keys))
            {
                PartColor p = _working[key];
                p.Mode = mode;
                _working[key] = p;
            }

            ModLog.Verbose("ColorsPage: mode " + mode + " given to " + _working.Count + " coloured part(s)");
            LiveApply("mode to all");
            ShowAll();
        }

        public void Preview()
        {
            if (Decor == null)
            {
                return;
            }

            // Applies even when LivePreview is off, so with that setting off this is how the
            // working colours get shown on the chest.
            Decor.Apply(_working);
            ModLog.Verbose("ColorsPage: preview of " + _working.Count + " colour(s)");
        }

        public void Save()
        {
            // Without this a colour save done after a take-over would overwrite
            // the other player's chest even though the attachment list is left alone.
            if (Decor == null || !ChestDecorUI.CanWriteToChest())
            {
                return;
            }

            if (Decor.Save(_working))
            {
                // _saved becomes a clone rather than the working map itself, so later edits do not
                // also change what counts as saved. On failure _saved is left as it was, and the
                // page still shows unsaved changes.
                _saved = ChestColorData.Clone(_working);
                ModLog.Verbose("ColorsPage: " + _saved.Count + " colour(s) saved");
                ShowAll();
                ChestDecorUI.Toast("Chest colours saved");
            }
            else
            {
                ModLog.Warn("ColorsPage: saving the colours to the chest failed");
                ChestDecorUI.Toast("Could not save the chest colours.");
            }
        }

        public void Revert()
        {
            if (Decor == null)
            {
                return;
            }

            _working = ChestColorData.Clone(_saved);
            // The chest shows the saved colours again whether or not live preview is on, and
            // Select then reloads the picker for the same part.
            Decor.Apply(_saved);
            ModLog.Verbose("ColorsPage: reverted to " + _saved.Count + " saved colour(s)");
            Select(_selected);
        }

        /// <summary>
        /// Reads the chest's saved colours once for Open. It takes the mode of the ordinally
        /// smallest key, so the result does not depend on dictionary order: with keys "lid" and
        /// "body", body's mode wins. FirstMode is null when nothing is saved.
        /// </summary>
        private sealed class ChestDecorPageState
        {
            internal readonly Dictionary<string, PartColor> Saved;
            internal readonly ColorMode? FirstMode;

            internal ChestDecorPageState(ChestDecorator decor)
            {
                Saved = decor.LoadSaved();
                string first = null;
                foreach (string key in Saved.Keys)
                {
                    if (first == null || string.CompareOrdinal(key, first) < 0)
                    {
                        first = key;
                    }
                }

                FirstMode = first != null ? Saved[first].Mode : (ColorMode?)null;
            }
        }
    }
}
