/*
 * Edits the selected attachment of the chest being decorated through seven sliders, working only
 * on ChestDecorUI.WorkAtt until Save stores it through the decorator and replaces
 * ChestDecorUI.SavedAtt. Open creates the single static page instance and its PositionView, which
 * calls back into the IPositionActions methods; Close drops the instance, after which Refresh does
 * nothing. Each slider movement is routed by axis index either to a position move clamped to the
 * placement limits or to a rotation or size change, and the chest then redraws the working list.
 * Revert and Refresh both redraw the item list, the slider ranges and values, and the unsaved
 * marker from whatever WorkAtt currently holds.
 */
using System.Collections.Generic;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Ui;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor.Presentation.Editor
{
    // ----------------------------------------------------------------------- //
    // The Position page: seven sliders per attachment (position, rotation and
    // size), with an explicit save. The UI is PositionView; this class builds
    // the per-item list, wires the sliders to one of the seven numbers of an
    // attachment, and owns the commands. Nothing is stored until Save() -
    // sliders change the working copy, ChestDecorUI.WorkAtt - and Revert puts
    // back the saved copy. Reset moves the selected item back to its default
    // place.
    //
    // The position sliders' ranges are taken from the chest's bounds.
    // ----------------------------------------------------------------------- //
    internal sealed class PositionPage : IPositionActions
    {
        private const int PositionAxes=3;     // 0..2: the three position axes of a slider
        private const int TiltAxis=3;         // 3..5: the rotation axes of a slider
        private const int TurnAxis=4;
        private const int RollAxis=5;         // 6 is the size axis of a slider
        private const int XAxis=0, YAxis=1, ZAxis=2;
        /// <summary>
        /// Upper end of the rotation sliders and the modulus Wrap360 uses, so every angle shown
        /// lies in 0..360.
        /// </summary>
        private const float FullTurn=360f;

        /// <summary>
        /// Static entry points such as Refresh do nothing while this is null.
        /// </summary>
        private static PositionPage _page;             // while the page is open
        private PositionView _view;                    // the page's controls

        /// <summary>
        /// Static, so it outlives Close; Open resets it to 0 and Refresh clamps it into the list.
        /// </summary>
        internal static int SelectedIndex{ get; set; }  // position in WorkAtt, or none

        private static ChestDecorator Decor=>ChestDecorUI.Decor;

        /// <summary>
        /// False whenever WorkAtt is empty, even though Refresh then leaves SelectedIndex at 0.
        /// </summary>
        internal static bool HasSelection=>SelectedIndex>=0&&SelectedIndex<ChestDecorUI.WorkAtt.Count;

        /// <summary>
        /// Called from the view; without a chest, or with an index outside WorkAtt, it is ignored
        /// and keeps the previous selection, otherwise the list highlight, all seven sliders and
        /// the unsaved marker follow the new item.
        /// </summary>
        public void Select(int index)
        {
            if(Decor==null||index<0||index>=ChestDecorUI.WorkAtt.Count)
            {
                if(RuleLog.IsOn())
                    ModLog.Every("PositionPage.Select:122", RuleLog.StatusSeconds, $"PositionPage.Select: returns - inputs (index={index})");
                return;
            }
            SelectedIndex=index;
            ModLog.Verbose($"PositionPage: item {index} selected");
            ShowItems();
            RefreshSliders();
            ShowStatus();
        }

        public void Remove(int index)
        {
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.Remove", RuleLog.StatusSeconds, $"PositionPage.Remove(index={index})");
            AttachmentRemoval.Remove(index);
        }

        /// Any of the seven sliders made a movement: a position axis, one of
        /// the three rotation angles, or the size.
        public void Slider(int axis,float value)
        {
            // Ignored without a chest or without a selected item, so an empty list never reaches
            // the indexer below.
            if(Decor==null||!HasSelection)
            {
                if(RuleLog.IsOn())
                    ModLog.Verbose($"PositionPage.Slider: returns - inputs (axis={axis}, value={value})");
                return;
            }
            ChestAttachment a=ChestDecorUI.WorkAtt[SelectedIndex];
            // Axes 0..2 go to MoveAlong, which may clamp and resync the other position sliders;
            // 3..6 go to TurnOrSize. Only WorkAtt changes, and the saved copy is untouched until
            // Save.
            bool applied=axis<PositionAxes?MoveAlong(a,axis,value):TurnOrSize(a,axis,value);
            ModLog.Verbose($"PositionPage.Slider: axis {axis} -> {value:0.000}, applied as asked={applied}");
            // Redraws the attachments on the chest from the working list so the change shows at
            // once, then updates the unsaved marker.
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            ShowStatus();
        }

        public void Save()
        {
            // Saving is refused without a chest or when EditorGuards forbids changing attachments;
            // WorkAtt keeps its edits either way.
            if(Decor==null||!EditorGuards.CanChangeAttachments())
            {
                if(RuleLog.IsOn())
                    ModLog.Verbose($"PositionPage.Save: returns - when Decor == null || !EditorGuards.CanChangeAttachments(): Decor={Decor}");
                return;
            }
            if(Decor.SaveAttachments(ChestDecorUI.WorkAtt))
            {
                // SavedAtt is replaced only after the decorator reports success, so ShowStatus
                // below compares against what was stored; on failure the old saved list stays and
                // the page keeps showing unsaved changes.
                ChestDecorUI.SavedAtt=ChestAttachment.CloneList(ChestDecorUI.WorkAtt);
                ModLog.Verbose($"PositionPage: positions of {ChestDecorUI.SavedAtt.Count} item(s) saved");
                ShowStatus();
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_positions_saved"));
                return;
            }
            ModLog.Warn($"PositionPage: saving the positions failed ({ChestDecorUI.WorkAtt.Count} attachment(s))");
            ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_positions_failed"));
        }

        public void Revert()
        {
            if(Decor==null)
            {
                if(RuleLog.IsOn())
                    ModLog.Verbose($"PositionPage.Revert: returns - when Decor == null: Decor={Decor}");
                return;
            }
            // Rebuilds the working list from the saved one; Refresh then clamps the selection in
            // case the saved list is shorter, e.g. 6 working items with SelectedIndex 5 and 4
            // saved items select index 3.
            ChestDecorUI.WorkAtt=ChestAttachment.CloneList(ChestDecorUI.SavedAtt);
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            ModLog.Verbose($"PositionPage: positions reverted to the saved ones ({ChestDecorUI.WorkAtt.Count} attachment(s))");
            Refresh();
        }

        public void ResetItem()
        {
            if(Decor==null||!HasSelection)
            {
                if(RuleLog.IsOn())
                    ModLog.Verbose($"PositionPage.ResetItem: returns - when Decor == null || !HasSelection: Decor={Decor}, HasSelection={HasSelection}");
                return;
            }
            ChestAttachment a=ChestDecorUI.WorkAtt[SelectedIndex];
            // A fresh default placement for the same prefab at this slot; the payment data of the
            // replaced item is carried over, so only the placement is reset.
            ChestAttachment fresh=Decor.CreateDefault(a.Prefab,SelectedIndex);
            fresh.CopyPaymentFrom(a);
            ChestDecorUI.WorkAtt[SelectedIndex]=fresh;
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            ModLog.Verbose($"PositionPage: item {SelectedIndex} reset to its default place");
            RefreshSliders();
            ShowStatus();
        }

        // Moves along one position axis, keeping the item inside the placement limits.
        private bool MoveAlong(ChestAttachment a,int axis,float value)
        {
            // Works on a copy: only the requested axis is changed, then PlacementLimits.Clamp
            // receives that axis and the previous position, and its result becomes the item's
            // position.
            Vector3 p=a.Position;
            p[axis]=value;
            a.Position=PlacementLimits.Clamp(p,Decor.LocalBounds,axis,a.Position);
            // Pushes the clamped result back into the sliders: every other position axis is reset,
            // and the calling slider only if the clamp moved it. Example: asking 1.20 on an axis
            // limited to 0.80 stores 0.80, sets that slider back to 0.80 and returns false.
            for(int k=0;k<PositionAxes;k++)
            {
                if(k==axis&&Mathf.Approximately(a.Position[k],value)) continue;  // the calling slider
                _view.SetValue(k,a.Position[k]);
            }
            // True when the requested value survived the clamp; Slider only logs it.
            bool applied=Mathf.Approximately(a.Position[axis],value);
            if(!applied)
                ModLog.Verbose($"PositionPage: axis {axis} stopped at {a.Position[axis]:0.000} m by the placement limit (asked {value:0.000})");
            ModLog.Verbose($"PositionPage.MoveAlong: returns {applied} - axis={axis}, position {a.Position:F3}");
            return applied;
        }

        // Rotation or scale, which does not move the object.
        private static bool TurnOrSize(ChestAttachment a,int axis,float value)
        {
            // Each rotation slider replaces one Euler component and leaves the other two; angles
            // are stored as given, not wrapped or limited.
            Vector3 e=a.Euler;
            bool shown=true;
            if(axis==TiltAxis) a.Euler=new Vector3(value,e.y,e.z);
            else if(axis==TurnAxis) a.Euler=new Vector3(e.x,value,e.z);
            else if(axis==RollAxis) a.Euler=new Vector3(e.x,e.y,value);
            else
            {
                // Any axis above RollAxis is the size, limited to 0.05..2, the same range
                // RefreshSliders gives its slider; e.g. 3.0 is stored as 2.0 and the method
                // returns false.
                a.Scale=Mathf.Clamp(value,ChestAttachment.MinScale,ChestAttachment.MaxScale);
                shown=Mathf.Approximately(a.Scale,value);
            }
            ModLog.Verbose($"PositionPage: item {SelectedIndex} size {a.Scale:0.00}, rotation {a.Euler:F0}, position unchanged {a.Position:F3}");
            return shown;
        }

        /// Builds the page into the given element.
        internal static void Open(VisualElement page)
        {
            // Selects the first item before Refresh; with no attachments HasSelection stays false
            // and the sliders are disabled.
            SelectedIndex=0;
            _page=new PositionPage();
            // The view receives the translator and this page as its action target, so its controls
            // call Select, Slider, Save and the other commands.
            _page._view=new PositionView(page,ChestDecorUI.T,_page);
            Refresh();
            ModLog.Verbose($"PositionPage: opened ({ChestDecorUI.WorkAtt.Count} attached item(s))");
        }

        internal static void Close()
        {
            if(RuleLog.IsOn())
                ModLog.Verbose($"PositionPage.Close: page open={_page!=null}");
            // Only the instance is dropped; the view's controls are not touched here, and later
            // Refresh calls return at once.
            _page=null;
        }

        /// Redraws the page; returns whether an item is selected.
        internal static bool Refresh()
        {
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.Refresh", RuleLog.StatusSeconds, $"PositionPage.Refresh: page open={_page!=null}, chest={Decor!=null}");
            // With the page closed this returns false; with the page open but no chest it returns
            // HasSelection without redrawing anything.
            if(_page==null||Decor==null)
            {
                bool none=HasSelection&&_page!=null;
                if(RuleLog.IsOn())
                    ModLog.Every("PositionPage.Refresh:40", RuleLog.StatusSeconds, $"PositionPage.Refresh: returns {none}");
                return none;
            }
            // Keeps the selection valid after the list changed, e.g. 3 items with SelectedIndex 5
            // select index 2; an empty list gives 0.
            SelectedIndex=ChestDecorUI.WorkAtt.Count==0?0
                :Mathf.Clamp(SelectedIndex,0,ChestDecorUI.WorkAtt.Count-1);
            // The list comes first, then the sliders, which may move an out-of-range item inside
            // the limits, and the unsaved marker last so it reflects that move.
            _page.ShowItems();
            _page.RefreshSliders();
            _page.ShowStatus();
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.Refresh:45", RuleLog.StatusSeconds, $"PositionPage.Refresh: returns {HasSelection}");
            return HasSelection;
        }

        // ------------------------------------------------------------------- //

        private void ShowItems()
        {
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.ShowItems", RuleLog.StatusSeconds, $"PositionPage.ShowItems: {ChestDecorUI.WorkAtt.Count} attachment(s)");
            // Names follow WorkAtt order, so the view's row index is the same index that Select,
            // Remove and SelectedIndex use.
            var names=new List<string>();
            foreach(var a in ChestDecorUI.WorkAtt)
                names.Add(NameOf(a.Prefab));
            _view.ShowItems(names,SelectedIndex);
        }

        private void ShowStatus()
        {
            // Unsaved means ChestAttachment.Same finds the working and saved lists different;
            // rechecked after every slider move, reset, save and refresh.
            bool unsaved=!ChestAttachment.Same(ChestDecorUI.WorkAtt,ChestDecorUI.SavedAtt);
            _view.ShowStatus(unsaved);
            if(RuleLog.IsOn())
                ModLog.Verbose($"PositionPage.ShowStatus: unsaved changes={unsaved}");
        }

        private static string NameOf(string prefab)
        {
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.NameOf", RuleLog.StatusSeconds, $"PositionPage.NameOf(prefab={prefab})");
            AttachEntry entry=AttachCatalog.Find(prefab);
            // Uses the catalog's display name when an entry with a non-empty one exists, otherwise
            // the raw prefab name.
            string name=entry!=null&&!string.IsNullOrEmpty(entry.DisplayName)?entry.DisplayName:prefab;
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.NameOf:62", RuleLog.StatusSeconds, $"PositionPage.NameOf: returns {name}");
            return name;
        }

        // One range per axis; the position ranges are taken from the chest's bounds.
        private void RefreshSliders()
        {
            // Sliders are disabled without a selection. The chest bounds are read here, so a chest
            // must be set when this runs.
            bool selected=HasSelection;
            _view.SetEnabled(selected);
            Bounds chest=Decor.LocalBounds;
            // The item is moved inside the limits before its values are read, so each position
            // slider starts within the range it is given.
            if(selected) KeepInsideLimits(ChestDecorUI.WorkAtt[SelectedIndex],chest);
            // Seven sliders: 0..2 position, 3..5 rotation, 6 size.
            for(int k=0;k<7;k++)
            {
                float low,high;
                if(k<PositionAxes)
                {
                    low=PlacementLimits.Low(chest,k);
                    high=PlacementLimits.High(chest,k);
                }
                else if(k<=RollAxis){ low=0f; high=FullTurn; }
                else{ low=ChestAttachment.MinScale; high=ChestAttachment.MaxScale; }
                // Without a selection each slider is parked in the middle of its range, e.g. 180
                // for a rotation and 1.025 for the size.
                float value=selected?ValueOf(ChestDecorUI.WorkAtt[SelectedIndex],k):(low+high)*0.5f;
                _view.SetSlider(k,low,high,value);
            }
            if(selected)
                ModLog.Verbose($"PositionPage: sliders for item {SelectedIndex} ('{ChestDecorUI.WorkAtt[SelectedIndex].Prefab}'), chest bounds {chest.size:F2} m, middle ranges x {Range(chest,XAxis)}, y {Range(chest,YAxis)}, z {Range(chest,ZAxis)} (the same at every rotation and size), position {ChestDecorUI.WorkAtt[SelectedIndex].Position:F3}");
        }

        /// <summary>
        /// Formats one position range for the slider log line.
        /// </summary>
        private static string Range(Bounds b,int k)
        {
            string r=$"{PlacementLimits.Low(b,k):0.00}..{PlacementLimits.High(b,k):0.00}";
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.Range:319", RuleLog.StatusSeconds, $"PositionPage.Range: returns {r}");
            return r;
        }

        /// Brings the item back inside the placement limits if it is outside them.
        private static bool KeepInsideLimits(ChestAttachment a,Bounds chest)
        {
            // An item already allowed is left alone and nothing is redrawn.
            if(PlacementLimits.Allowed(a.Position,chest))
            {
                if(RuleLog.IsOn())
                    ModLog.Every("PositionPage.KeepInsideLimits:94", RuleLog.StatusSeconds, $"PositionPage.KeepInsideLimits: returns true - inputs (a={a}, chest={chest})");
                return true;
            }
            Vector3 from=a.Position;
            // Clamped over all axes at once, then the chest redraws the working list so the
            // visible item matches; this edits WorkAtt, so the page then shows unsaved changes.
            // The result reports whether the clamped position is allowed.
            a.Position=PlacementLimits.Clamp(a.Position,chest);
            ModLog.Verbose($"PositionPage: '{a.Prefab}' moved inside the placement limits, {from:F3} -> {a.Position:F3}");
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            bool edited=PlacementLimits.Allowed(a.Position,chest);
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.KeepInsideLimits:99", RuleLog.StatusSeconds, $"PositionPage.KeepInsideLimits: returns {edited}");
            return edited;
        }

        private static float ValueOf(ChestAttachment a,int axis)
        {
            float value;
            // Rotation sliders 3..5 read Euler components 0..2, wrapped so an angle of -90 shows
            // as 270.
            if(axis<PositionAxes) value=a.Position[axis];
            else if(axis<=RollAxis) value=Wrap360(a.Euler[axis-TiltAxis]);
            else value=a.Scale;
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.ValueOf", RuleLog.StatusSeconds, $"PositionPage.ValueOf: returns {value} - axis={axis}, item={a}");
            return value;
        }

        // Reduces an angle to the range 0..360.
        private static float Wrap360(float degrees)
        {
            // C#'s % keeps the sign of the dividend, so negatives get 360 added: -90 gives 270,
            // 450 gives 90, 360 gives 0.
            float wrapped=degrees%FullTurn;
            float value=wrapped<0f?wrapped+FullTurn:wrapped;
            if(RuleLog.IsOn())
                ModLog.Every("PositionPage.Wrap360:449", RuleLog.StatusSeconds, $"PositionPage.Wrap360: returns {value}");
            return value;
        }
    }
}
