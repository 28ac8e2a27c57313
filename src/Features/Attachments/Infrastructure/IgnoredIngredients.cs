/*
 * Works out which recipe requirements are dropped when something is built over a chest. Filter
 * asks IsIgnored about each requirement. IsIgnored compares the item's normalized names from
 * NamesOf against a token list. Tokens builds that list once from the upgrade tiers and the
 * comma-separated setting, then caches it in _tokens. The cache is rebuilt only when it is null,
 * so a changed setting takes effect only after Invalidate has cleared it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Configuration;
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// Recipe ingredients the player does not have to bring for piece options and remotes built at
    /// a chest: the tool upgrades (upgrader<N>weapon / upgrader<N>armor, any tier) plus anything
    /// named in the setting.
    /// </summary>
    internal static class IgnoredIngredients
    {
        /// <summary>
        /// BuildTokens adds a weapon token and an armor token for each tier from 1 to this value,
        /// which gives 14 built-in tokens.
        /// </summary>
        private const int IdolLevels = 7;

        // Normalized names of the ingredients that are never charged, built from the setting on
        // first use; null means: build on next use.
        private static string[] _tokens;

        /// <summary>
        /// Sets the cache to null so that the next Tokens call rebuilds the list from the current
        /// setting.
        /// </summary>
        internal static void Invalidate()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose($"IgnoredIngredients.Invalidate: token list dropped (was loaded {_tokens != null})");
            _tokens = null;
        }

        /// <summary>Whether the ingredient never has to be brought when building over a chest.</summary>
        internal static bool IsIgnored(Piece.Requirement req)
        {
            // A missing requirement, or one without an item, is never ignored, so Filter keeps it.
            if (req == null || req.m_resItem == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("IgnoredIngredients.IsIgnored", RuleLog.StatusSeconds, $"IgnoredIngredients.IsIgnored: returns False - req={req}");
                return false;
            }
            var tokens = Tokens();
            // With no tokens the result is false at once. Otherwise it is enough for any one of
            // the item's names to equal a token exactly, after AttachText.Normalize; there is no
            // substring match.
            var ignored = tokens.Length > 0 && NamesOf(req.m_resItem).Any(tokens.Contains);
            if (RuleLog.IsOn())
                ModLog.Every("IgnoredIngredients.IsIgnored", RuleLog.StatusSeconds, $"IgnoredIngredients.IsIgnored: returns {ignored} - req={req}, {tokens.Length} token(s)");
            return ignored;
        }

        /// <summary>
        /// The item's names in normalized form: the prefab object name, the shared name key and
        /// that key without its "$item_" prefix. When the shared data is not readable, the prefab
        /// name has to do.
        /// </summary>
        private static List<string> NamesOf(ItemDrop item)
        {
            var names = new List<string>();
            // The prefab name is read outside the try, so it is kept even when reading the shared
            // item data throws.
            var prefab = AttachText.Normalize(item.gameObject != null ? item.gameObject.name : null);
            if (prefab != null)
                names.Add(prefab);
            // An exception here loses only the two shared-name forms, and the catch logs it; the
            // method still returns the prefab name.
            try
            {
                var shared = item.m_itemData;
                var shown = shared != null && shared.m_shared != null ? shared.m_shared.m_name : null;
                var shownName = AttachText.Normalize(shown);
                if (shownName != null)
                {
                    names.Add(shownName);
                    // The third form is the key after StripKey, normalized. For example,
                    // '$item_wood' is reduced to 'wood' before normalizing.
                    names.Add(AttachText.Normalize(StripKey(shown)));
                }
            }
            catch (Exception ex)
            {
                ModLog.Verbose($"IgnoredIngredients: {ex.GetType().FullName}: {ex.Message} (item data not ready, prefab={prefab}) - the prefab name has to do");
            }
            ModLog.Verbose($"IgnoredIngredients.NamesOf: returns {names.Count} name(s) - prefab={prefab}");
            return names;
        }

        /// <summary>
        /// Removes every leading '$', then one 'item_' prefix, ignoring case. For example,
        /// '$item_Torch' gives 'Torch' and '$Torch' gives 'Torch'. Null or empty input gives an
        /// empty string.
        /// </summary>
        private static string StripKey(string key)
        {
            if (RuleLog.IsOn())
                ModLog.Every("IgnoredIngredients.StripKey", RuleLog.StatusSeconds, $"IgnoredIngredients.StripKey(key={key})");
            if (string.IsNullOrEmpty(key))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("IgnoredIngredients.StripKey:62", RuleLog.StatusSeconds, $"IgnoredIngredients.StripKey: returns \"\" - inputs (key={key})");
                return "";
            }
            var s = key.TrimStart('$');
            var outcome = s.StartsWith("item_", StringComparison.OrdinalIgnoreCase) ? s.Substring(5) : s;
            if (RuleLog.IsOn())
                ModLog.Every("IgnoredIngredients.StripKey:65", RuleLog.StatusSeconds, $"IgnoredIngredients.StripKey: returns {outcome}");
            return outcome;
        }

        /// <summary>
        /// The requirements with every ignored ingredient left out; the input array when nothing in
        /// it is ignored. A list of only ignored ingredients comes out empty.
        /// </summary>
        internal static Piece.Requirement[] Filter(Piece.Requirement[] requirements)
        {
            // Any tests the elements and Where tests them again, so IsIgnored can run twice per
            // requirement. When nothing is ignored, the same array instance is returned, not a
            // copy. Null input returns null.
            var filtered = requirements != null && requirements.Any(IsIgnored)
                ? requirements.Where(r => !IsIgnored(r)).ToArray()
                : requirements;
            if (RuleLog.IsOn())
                ModLog.Every("IgnoredIngredients.Filter", RuleLog.StatusSeconds, $"IgnoredIngredients.Filter: returns {(filtered != null ? filtered.Length : 0)} of {(requirements != null ? requirements.Length : 0)} " +
                                                               "requirement(s)");
            return filtered;
        }

        /// <summary>
        /// Builds the list on first use and then returns the cached array; the cached flag only
        /// feeds the log.
        /// </summary>
        private static string[] Tokens()
        {
            var cached = _tokens != null;
            if (_tokens == null)
                _tokens = BuildTokens();
            if (RuleLog.IsOn())
                ModLog.Every("IgnoredIngredients.Tokens", RuleLog.StatusSeconds, $"IgnoredIngredients.Tokens: returns {_tokens.Length} token(s), cached {cached}");
            return _tokens;
        }

        /// <summary>
        /// The upgrade tokens go in first, then the setting entries. The add helper skips null,
        /// empty and duplicate tokens, so a setting entry that repeats an upgrade token adds
        /// nothing.
        /// </summary>
        private static string[] BuildTokens()
        {
            var tokens = new List<string>();
            void add(string t)
            {
                if (!string.IsNullOrEmpty(t) && !tokens.Contains(t))
                    tokens.Add(t);
            }
            // The upgrade items of every tier never need bringing.
            for (var level = 1; level <= IdolLevels; level++)
            {
                add("upgrader" + level + "weapon");
                add("upgrader" + level + "armor");
            }
            // A missing setting or a null value counts as empty. For example, 'Wood,Stone' splits
            // into two entries, and each is normalized before add sees it.
            var ignored = ModSettings.IgnoredIngredientsSetting != null ? ModSettings.IgnoredIngredientsSetting.Value : "";
            foreach (var entry in (ignored ?? "").Split(',').Select(AttachText.Normalize))
                add(entry);
            ModLog.Verbose($"IgnoredIngredients.BuildTokens: returns {tokens.Count} token(s) - setting '{ignored}'");
            return tokens.ToArray();
        }
    }
}
