using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>Keeps the pause menu closed while the editor blocks it: every call to
    /// <c>Menu.Show</c> inside <c>Menu.Update</c> is swapped for a guarded wrapper.</summary>
    /// <remarks>
    /// Only Menu.Update is patched, so other code opening the menu is unaffected.
    /// </remarks>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuUpdatePatch
    {
        private static readonly MethodInfo Show =
            AccessTools.Method(typeof(Menu), nameof(Menu.Show), Type.EmptyTypes);

        private static readonly MethodInfo GuardedShow =
            AccessTools.Method(typeof(MenuUpdatePatch), nameof(ShowUnlessEditing));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Throwing makes PatchInstaller log the failure instead of applying a transpiler that
            // does nothing.
            if (Show == null || GuardedShow == null)
                throw new InvalidOperationException("Menu.Show (or the guard) could not be found.");
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(Show))
                {
                    // Menu.Show is an instance method, so the Menu stays on the stack as the
                    // static wrapper's first argument; the opcode changes to a plain call.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = GuardedShow;
                    replaced++;
                }
                yield return instruction;
            }
            // Zero means a game update changed the method: fail loudly so the
            // PatchInstaller path logs it instead of the Esc guard silently doing nothing.
            if (replaced == 0)
                throw new InvalidOperationException("Menu.Update no longer calls Menu.Show.");
        }

        /// <summary>Replaces the Menu.Show calls in Menu.Update.</summary>
        internal static void ShowUnlessEditing(Menu menu)
        {
            if (ChestDecorUI.BlocksMenu)
                return;
            menu.Show();
        }
    }
}
