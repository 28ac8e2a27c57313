using System;
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>
    /// The 'Ignored Ingredients' setting in one place: requirements whose resource it names
    /// are left out of the requirement lists the mod builds.
    ///
    /// Matching is on the prefab name of the resource and, when the resource is an item
    /// record, on its shared name too (with and without a $ or item_ prefix); all are
    /// compared normalized (lower-cased, without spaces or punctuation), so 'HardAntler'
    /// matches 'hard_antler'. The <c>Upgrader1weapon</c>..<c>Upgrader7weapon</c> and
    /// <c>Upgrader1armor</c>..<c>Upgrader7armor</c> materials are always ignored.
    /// </summary>
    internal static class IgnoredIngredients
    {
        private static string[] _tokens;

        /// <summary>
        /// Clears the cached token list so the next check rereads the setting; callers use it when
        /// 'Ignored Ingredients' changes, since the cache is otherwise never refreshed.
        /// </summary>
        public static void Invalidate()
        {
            _tokens = null;
        }

        /// <summary>
        /// True when the requirement's resource is named in the ignored list. A null
        /// requirement or one without a resource is not ignored.
        /// </summary>
        public static bool IsIgnored(Piece.Requirement req)
        {
            if (req == null || req.m_resItem == null)
                return false;
            string[] tokens = Tokens();
            if (tokens.Length == 0)
                return false;

            // Unity's overloaded null check decides here, so a destroyed resource object gives an
            // empty prefab name, which no token can equal because empty entries are never added.
            string clone = Normalize(req.m_resItem.gameObject != null ? req.m_resItem.gameObject.name : null);
            string shared = null;
            string sharedKey = null;
            try
            {
                // Reading the item data of a prefab that is not a valid item may throw.
                ItemDrop.ItemData itemData = req.m_resItem.m_itemData;
                string sharedName = itemData != null && itemData.m_shared != null
                    ? itemData.m_shared.m_name
                    : null;
                shared = Normalize(sharedName);
                // The stripped form lets a token like 'hardantler' match a shared name such as
                // '$item_hardantler'; the full form still matches tokens that include the prefix.
                sharedKey = Normalize(StripKey(sharedName));
            }
            catch
            {
            }

            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (clone == token)
                    return true;
                // A null shared name means the item data could not be read, so only the prefab
                // name takes part in the match.
                if (shared != null && (shared == token || sharedKey == token))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The requirements without the ignored ones. The array itself is returned when
        /// nothing is ignored; otherwise a copy, so the game's own record is not changed.
        /// </summary>
        public static Piece.Requirement[] Filter(Piece.Requirement[] requirements)
        {
            if (requirements == null)
                return null;
            bool any = false;
            // The first pass only looks for a hit, so the common case of nothing ignored allocates
            // no list and returns the caller's own array.
            for (int i = 0; i < requirements.Length; i++)
            {
                if (IsIgnored(requirements[i]))
                {
                    any = true;
                    break;
                }
            }
            if (!any)
                return requirements;
            List<Piece.Requirement> kept = new List<Piece.Requirement>(requirements.Length);
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!IsIgnored(requirements[i]))
                    kept.Add(requirements[i]);
            }
            return kept.ToArray();
        }

        private static string[] Tokens()
        {
            // Built once and reused; a change to the setting takes effect only after Invalidate.
            if (_tokens != null)
                return _tokens;

            List<string> list = new List<string>();
            // The upgrader materials are always ignored; the setting's entries follow them.
            for (int i = 1; i <= 7; i++)
            {
                list.Add("upgrader" + i + "weapon");
                list.Add("upgrader" + i + "armor");
            }
            string raw = ModSettings.IgnoredIngredientsSetting != null
                ? ModSettings.IgnoredIngredientsSetting.Value
                : null;
            if (raw == null)
                raw = "";
            // An empty or missing setting leaves one empty part, which normalizes to nothing and
            // is skipped, so only the upgrader tokens remain.
            string[] parts = raw.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string token = Normalize(parts[i]);
                // Duplicates are dropped, so 'Hard Antler, hard_antler' yields a single
                // 'hardantler'.
                if (token.Length > 0 && !list.Contains(token))
                    list.Add(token);
            }
            _tokens = list.ToArray();
            return _tokens;
        }

        private static string StripKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return "";
            // Only a leading '$' and one 'item_' are removed: '$item_Resin' becomes 'Resin'.
            string s = key.TrimStart('$');
            if (s.StartsWith("item_", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(5);
            return s;
        }

        /// <summary>
        /// Lower case without spaces or punctuation: 'Hard Antler' and 'hard_antler' become
        /// 'hardantler'. Compared whole in IsIgnored, so 'iron' does not match 'ironnails'.
        /// </summary>
        private static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (Char.IsLetterOrDigit(c))
                    sb.Append(Char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
