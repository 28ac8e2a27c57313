/*
 * Keeps the pause menu closed while the decorator editor asks for it, by rewriting Menu.Update so
 * each call to the parameterless Menu.Show goes to ShowUnlessEditing instead. That method skips
 * the call while ChestDecorUI.BlocksMenu is set and otherwise calls Menu.Show itself. The
 * transpiler throws if either method cannot be resolved or if no call was replaced.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using ChestDecor.Core;
using ChestDecor.Presentation.Editor;
using HarmonyLib;
using KydlCore.Common;

namespace ChestDecor.Integrations.Harmony
{
    // ----------------------------------------------------------------------- //
    // Keeps the pause menu from opening while the editor blocks it.
    //
    // Every call to Menu.Show in Menu.Update is routed through
    // ShowUnlessEditing, which skips it while ChestDecorUI.BlocksMenu is set.
    // ----------------------------------------------------------------------- //
    [HarmonyPatch(typeof(Menu),"Update")]
    internal static class MenuUpdatePatch
    {
        /// <summary>
        /// Only the overload with no parameters is matched, so the stack at each call holds just
        /// the Menu instance.
        /// </summary>
        private static readonly MethodInfo Show=AccessTools.Method(typeof(Menu),"Show",System.Type.EmptyTypes);
        private static readonly MethodInfo GuardedShow=AccessTools.Method(typeof(MenuUpdatePatch),nameof(ShowUnlessEditing));

        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            if(RuleLog.IsOn())
                ModLog.Every("MenuUpdatePatch.Transpiler", RuleLog.StatusSeconds, $"MenuUpdatePatch.Transpiler(instructions={instructions})");
            // Because this is an iterator, these checks and the final count check run when Harmony
            // enumerates the result, not when Transpiler is called.
            if(Show==null||GuardedShow==null)
                throw new System.InvalidOperationException("Menu.Show (or the guard) could not be found.");
            int replaced=0;
            foreach(CodeInstruction instruction in instructions)
            {
                // A call on the Menu becomes a static call to ShowUnlessEditing; the Menu
                // reference already on the stack becomes its menu argument.
                if(instruction.Calls(Show)){ instruction.opcode=OpCodes.Call; instruction.operand=GuardedShow; replaced++; }
                yield return instruction;
            }
            // The game always calls Menu.Show here; if that ever changes the
            // patch must not silently become a no-op.
            if(replaced==0) throw new System.InvalidOperationException("Menu.Update no longer calls Menu.Show.");
        }

        internal static void ShowUnlessEditing(Menu menu)
        {
            if(RuleLog.IsOn())
                ModLog.Verbose($"MenuUpdatePatch.ShowUnlessEditing(menu={menu})");
            if(ChestDecorUI.BlocksMenu){ if(RuleLog.IsOn()) ModLog.Verbose($"MenuUpdatePatch.ShowUnlessEditing: returns - inputs (menu={menu})"); return; }
            menu.Show();
        }
    }
}
