/*
 * Checks piece and recipe costs against the game's own requirement methods, reached through the
 * reflected MethodInfo fields on AttachCost. CheckPiece and CheckRecipe test, in order, that the
 * target exists, that it is discovered when RequireKnown is on, and that the player holds the
 * materials. They return the reason of the first failure. Before the game is asked, the
 * requirement array is swapped for one filtered by IgnoredIngredients and restored in a finally
 * block, so the shared Piece or Recipe is not left altered. When a reflected method is missing or
 * throws, materials are counted by HaveByHand, while discovery checks count as not known and warn
 * once.
 */
using System;
using ChestDecor.Configuration;
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    internal static class AttachCostChecks
    {
        /// <summary>
        /// Discovery uses HavePiece in "IsKnown" mode and materials use CanBuild mode. With
        /// RequireKnown on, an undiscovered piece is refused as not discovered even when the player
        /// holds every material.
        /// </summary>
        internal static bool CheckPiece(Player player, AttachEntry entry, out string reason)
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.CheckPiece", RuleLog.StatusSeconds, "AttachCostChecks.CheckPiece(player=" + player + ", entry=" + entry + ")");
            reason = null;
            Piece piece = entry.Piece;
            if (piece == null) { reason = "Not available"; if (RuleLog.IsOn()) ModLog.Every("AttachCostChecks.CheckPiece:166", RuleLog.StatusSeconds, "AttachCostChecks.CheckPiece: returns false - inputs (player=" + player + ", entry=" + entry + ")"); return false; }

            if (ModSettings.RequireKnown.Value && !HavePiece(player, piece, "IsKnown"))
            { reason = "Not discovered yet"; if (RuleLog.IsOn()) ModLog.Every("AttachCostChecks.CheckPiece:171", RuleLog.StatusSeconds, "AttachCostChecks.CheckPiece: returns false - inputs (player=" + player + ", entry=" + entry + ")"); return false; }

            if (!HavePiece(player, piece, AttachCost.CanBuildMode))
            { reason = "Missing materials"; if (RuleLog.IsOn()) ModLog.Every("AttachCostChecks.CheckPiece:178", RuleLog.StatusSeconds, "AttachCostChecks.CheckPiece: returns false - inputs (player=" + player + ", entry=" + entry + ")"); return false; }

            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.CheckPiece:180", RuleLog.StatusSeconds, "AttachCostChecks.CheckPiece: returns true - inputs (player=" + player + ", entry=" + entry + ")");
            return true;
        }

        internal static bool CheckRecipe(Player player, AttachEntry entry, out string reason)
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.CheckRecipe", RuleLog.StatusSeconds, "AttachCostChecks.CheckRecipe(player=" + player + ", entry=" + entry + ")");
            reason = null;
            Recipe recipe = entry.Recipe;
            if (recipe == null) { reason = "Not available"; if (RuleLog.IsOn()) ModLog.Every("AttachCostChecks.CheckRecipe:188", RuleLog.StatusSeconds, "AttachCostChecks.CheckRecipe: returns false - inputs (player=" + player + ", entry=" + entry + ")"); return false; }

            // Knowledge is looked up by the entry's SharedName, not by a name read from the
            // recipe.
            if (ModSettings.RequireKnown.Value && !IsRecipeKnown(player, entry.SharedName))
            { reason = "Recipe not known yet"; if (RuleLog.IsOn()) ModLog.Every("AttachCostChecks.CheckRecipe:193", RuleLog.StatusSeconds, "AttachCostChecks.CheckRecipe: returns false - inputs (player=" + player + ", entry=" + entry + ")"); return false; }

            if (!HaveRecipeItems(player, recipe))
            { reason = "Missing materials"; if (RuleLog.IsOn()) ModLog.Every("AttachCostChecks.CheckRecipe:200", RuleLog.StatusSeconds, "AttachCostChecks.CheckRecipe: returns false - inputs (player=" + player + ", entry=" + entry + ")"); return false; }

            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.CheckRecipe:202", RuleLog.StatusSeconds, "AttachCostChecks.CheckRecipe: returns true - inputs (player=" + player + ", entry=" + entry + ")");
            return true;
        }

        /// <summary>
        /// A missing method or a failing call gives false, so with RequireKnown on, every recipe
        /// entry is refused as not known yet.
        /// </summary>
        internal static bool IsRecipeKnown(Player player, string sharedName)
        {
            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.IsRecipeKnown", RuleLog.StatusSeconds, "AttachCostChecks.IsRecipeKnown(player=" + player + ", sharedName=" + sharedName + ")");
            if (AttachCost.RecipeKnownMethod == null)
            {
                WarnOnce("Player.IsRecipeKnown was not found, so 'Require Known Recipe' treats every recipe as unknown.");
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCostChecks.IsRecipeKnown:215", RuleLog.StatusSeconds, "AttachCostChecks.IsRecipeKnown: returns false - inputs (player=" + player + ", sharedName=" + sharedName + ")");
                return false;
            }
            try
            {
                bool result = (bool)AttachCost.RecipeKnownMethod.Invoke(player, new object[] { sharedName });
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCostChecks.IsRecipeKnown:218", RuleLog.StatusSeconds, "AttachCostChecks.IsRecipeKnown: returns " + result);
                return result;
            }
            catch (Exception e)
            {
                WarnOnce("Recipe known check failed, treating the recipe as unknown: " + e.Message);
                if (RuleLog.IsOn())
                    ModLog.Every("AttachCostChecks.IsRecipeKnown:222", RuleLog.StatusSeconds, "AttachCostChecks.IsRecipeKnown: returns false - inputs (player=" + player + ", sharedName=" + sharedName + ")");
                return false;
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a message already present, so each distinct text is logged
        /// once. Warnings that embed exception text repeat once per distinct exception message.
        /// </summary>
        internal static void WarnOnce(string message)
        {
            if (AttachCost.Warned.Add(message))
                ModLog.Warn(message);
        }

        /// <summary>
        /// skipIgnored defaults to true for the game's recipes; CheckLoose passes false for its
        /// synthetic one.
        /// </summary>
        internal static bool HaveRecipeItems(Player player, Recipe recipe, bool skipIgnored = true)
        {
            if (AttachCost.HaveRecipeItemsMethod != null)
            {
                // The array is kept so finally can restore it after the return value is computed
                // and also after a failure.
                Piece.Requirement[] original = recipe.m_resources;
                if (skipIgnored)
                    recipe.m_resources = IgnoredIngredients.Filter(original);
                try
                {
                    bool returnValue = (bool)AttachCost.HaveRecipeItemsMethod.Invoke(player, AttachCostReflection.BuildArgs(AttachCost.HaveRecipeItemsMethod, recipe, AttachCost.CanBuildMode));
                    if (RuleLog.IsOn())
                        ModLog.Every("AttachCostChecks.HaveRecipeItems:239", RuleLog.StatusSeconds, "AttachCostChecks.HaveRecipeItems: returns " + returnValue);
                    return returnValue;
                }
                catch (Exception e)
                {
                    // Control then falls through to HaveByHand with the restored array. With
                    // skipIgnored set, Counts applies the same ignore rule there.
                    ModLog.Verbose("HaveRequirementItems failed, counting by hand: " + e.Message);
                }
                finally
                {
                    recipe.m_resources = original;
                }
            }
            // Also reached directly when the reflected method was not found.
            bool enough = HaveByHand(player, recipe.m_resources, skipIgnored);
            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.HaveRecipeItems:243", RuleLog.StatusSeconds, "AttachCostChecks.HaveRecipeItems: returns " + enough);
            return enough;
        }

        /// <summary>
        /// Without the game method, "IsKnown" mode is always false, so RequireKnown refuses every
        /// piece, while CanBuild mode counts the piece's resources by hand.
        /// </summary>
        internal static bool HavePiece(Player player, Piece piece, string mode)
        {
            bool canBuildMode = mode == AttachCost.CanBuildMode;
            bool returnValue;
            if (AttachCost.HavePieceMethod == null)
            {
                if (!canBuildMode)
                    WarnOnce("Player.HaveRequirements was not found, so 'Require Known Recipe' treats every piece as unknown.");
                returnValue = canBuildMode && HaveByHand(player, piece.m_resources);
            }
            else
            {
                returnValue = AskGameForPiece(player, piece, mode, canBuildMode);
            }
            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.HavePiece", RuleLog.StatusSeconds, "AttachCostChecks.HavePiece: returns " + returnValue + " - piece=" + piece.name + ", mode=" + mode + ", game method " + (AttachCost.HavePieceMethod != null));
            return returnValue;
        }

        /// <summary>
        /// In CanBuild mode the piece's crafting station is set to null for the duration of the
        /// call. The station and the resource array are both restored in finally, and the station
        /// only in CanBuild mode because only then was it changed.
        /// </summary>
        private static bool AskGameForPiece(Player player, Piece piece, string mode, bool canBuildMode)
        {
            CraftingStation station = piece.m_craftingStation;
            Piece.Requirement[] original = piece.m_resources;
            piece.m_resources = IgnoredIngredients.Filter(original);
            if (canBuildMode)
                piece.m_craftingStation = null;
            bool returnValue;
            try
            {
                returnValue = (bool)AttachCost.HavePieceMethod.Invoke(player, AttachCostReflection.BuildArgs(AttachCost.HavePieceMethod, piece, mode));
            }
            catch (Exception e)
            {
                ModLog.Verbose("AttachCostChecks.AskGameForPiece: " + e.GetType().FullName + ": " + e.Message + " in HaveRequirements (piece=" + piece.name + ", mode=" + mode + ") - counting by hand instead");
                if (!canBuildMode)
                    WarnOnce("Known-piece check failed, treating the piece as unknown: " + e.Message);
                // The catch runs before finally, so the resources here are still the filtered
                // array; HaveByHand's default skipIgnored applies the ignore rule either way.
                returnValue = canBuildMode && HaveByHand(player, piece.m_resources);
            }
            finally
            {
                if (canBuildMode)
                    piece.m_craftingStation = station;
                piece.m_resources = original;
            }
            ModLog.Verbose("AttachCostChecks.AskGameForPiece: returns " + returnValue + " - piece=" + piece.name + ", mode=" + mode);
            return returnValue;
        }

        /// <summary>
        /// A null array means nothing is missing, so it passes. The loop stops at the first
        /// shortfall; for example, needing 5 of an item while holding 3 gives false. Each counted
        /// requirement's item must have item data with a shared part.
        /// </summary>
        internal static bool HaveByHand(Player player, Piece.Requirement[] requirements, bool skipIgnored = true)
        {
            string missing = null;
            if (requirements != null)
            {
                foreach (Piece.Requirement req in requirements)
                {
                    if (!Counts(req, skipIgnored))
                        continue;
                    string name = req.m_resItem.m_itemData.m_shared.m_name;
                    if (AttachCost.Count(player, name) < req.m_amount)
                    {
                        missing = req.m_resItem.name;
                        break;
                    }
                }
            }
            bool returnValue = missing == null;
            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.HaveByHand", RuleLog.StatusSeconds, "AttachCostChecks.HaveByHand: returns " + returnValue + " - missing " + (missing ?? "<none>") + ", " + (requirements != null ? requirements.Length : 0) + " requirement(s), skipIgnored=" + skipIgnored);
            return returnValue;
        }

        /// <summary>
        /// Null requirements, requirements without an item, and amounts of zero or less never
        /// count, so they cannot block. Ignored requirements are skipped only when skipIgnored is
        /// true.
        /// </summary>
        private static bool Counts(Piece.Requirement req, bool skipIgnored)
        {
            bool result = req?.m_resItem != null && req.m_amount > 0
                && (!skipIgnored || !IgnoredIngredients.IsIgnored(req));
            if (RuleLog.IsOn())
                ModLog.Every("AttachCostChecks.Counts", RuleLog.StatusSeconds, "AttachCostChecks.Counts: returns " + result + " - item " + (req?.m_resItem));
            return result;
        }
    }
}
