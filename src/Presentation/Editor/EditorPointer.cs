/*
 * Relates the mouse and keyboard focus to the open editor window. PanelPoint turns the screen
 * cursor into the window panel's coordinates, and PointerOverWindow tests it against the window's
 * bounds. Focused finds the element that has keyboard focus, and ReleaseTextFocus blurs it after a
 * click outside the window. All of them read the open window from ChestDecorUI.WindowView and
 * return false or null while it is missing.
 */
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor.Presentation.Editor
{
    /// <summary>
    /// The cursor and the text-box focus in relation to the window: whether the cursor is over it,
    /// which element has the keyboard, and dropping that focus.
    /// </summary>
    static class EditorPointer
    {
        /// <summary>The cursor in the open window's panel coordinates.</summary>
        static Vector2 PanelPoint(IPanel panel)
        {
            if (RuleLog.IsOn()) ModLog.Every("EditorPointer.PanelPoint", RuleLog.StatusSeconds, "EditorPointer.PanelPoint(panel=" + panel + ")");
            var screen = Input.mousePosition;
            // Input.mousePosition counts y from the bottom and the panel from the top, so y is
            // flipped first. Example: screen height 1080 and mouse y 100 give 980.
            var point = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
            if (RuleLog.IsOn()) ModLog.Every("EditorPointer.PanelPoint:50", RuleLog.StatusSeconds, "EditorPointer.PanelPoint: returns " + point);
            return point;
        }

        /// <summary>Whether the cursor is over the open window.</summary>
        internal static bool PointerOverWindow()
        {
            if (RuleLog.IsOn()) ModLog.Every("EditorPointer.PointerOverWindow", RuleLog.StatusSeconds, "EditorPointer.PointerOverWindow: window open=" + (ChestDecorUI.WindowView != null));
            // A window not attached to a panel has no coordinate space to test against, so the
            // result is false.
            if (!ChestDecorUI.IsOpen || ChestDecorUI.WindowView == null || ChestDecorUI.WindowView.Window.panel == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("EditorPointer.PointerOverWindow:57", RuleLog.StatusSeconds, "EditorPointer.PointerOverWindow: returns false - "
                                 + "when !IsOpen || WindowView == null || "
                                 + $"WindowView.Window.panel == null: IsOpen={ChestDecorUI.IsOpen}, "
                                 + $"WindowView={ChestDecorUI.WindowView}");
                return false;
            }
            var pointer = PanelPoint(ChestDecorUI.WindowView.Window.panel);
            // worldBound is the window's rectangle in panel space, the same space as the converted
            // pointer.
            var over = ChestDecorUI.WindowView.Window.worldBound.Contains(pointer);
            if (RuleLog.IsOn()) ModLog.Every("EditorPointer.PointerOverWindow:59", RuleLog.StatusSeconds, "EditorPointer.PointerOverWindow: returns " + over);
            return over;
        }

        /// <summary>The element with the keyboard, while the window is open.</summary>
        internal static VisualElement Focused()
        {
            if (RuleLog.IsOn()) ModLog.Every("EditorPointer.Focused", RuleLog.StatusSeconds, "EditorPointer.Focused: window open=" + (ChestDecorUI.WindowView != null));
            var panel = ChestDecorUI.WindowView != null ? ChestDecorUI.WindowView.Window.panel : null;
            // The cast yields null when the focused item is not a VisualElement.
            var focused = panel != null && panel.focusController != null
                          ? panel.focusController.focusedElement as VisualElement
                          : null;
            if (RuleLog.IsOn()) ModLog.Every("EditorPointer.Focused:66", RuleLog.StatusSeconds, "EditorPointer.Focused: returns " + focused);
            return focused;
        }

        /// <summary>Takes the keyboard from the focused element - for a click outside the window.</summary>
        internal static bool ReleaseTextFocus()
        {
            var focused = Focused();
            if (focused != null)
            {
                focused.Blur();
                ModLog.Verbose("ChestDecorUI: text box lost the keyboard (click outside the window), typing "
                               + $"now={ChestDecorUI.IsTyping}");
            }
            // The result comes from ChestDecorUI.IsTyping after the blur, not from whether
            // anything was focused, so it is also true when nothing had the keyboard.
            var released = !ChestDecorUI.IsTyping;
            if (RuleLog.IsOn()) ModLog.Verbose("EditorPointer.ReleaseTextFocus: returns " + released + " - a text box had the "
                             + $"keyboard={focused != null}");
            return released;
        }
    }
}
