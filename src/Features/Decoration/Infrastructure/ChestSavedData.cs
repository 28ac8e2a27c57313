/*
 * Reads and writes a chest's colour text and attachment text in its ZDO, and remembers the last
 * text seen for each so that a poller can tell when another peer changed it. The Raw methods
 * return null when the chest has no valid ZDO, and the Load methods turn that into empty
 * collections. The Save methods take network ownership, write the serialized text and record it as
 * seen, so a poll does not report this instance's own write back as a change.
 */
using System.Collections.Generic;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Colours.Infrastructure;
using KydlCore.Common;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    internal sealed class ChestSavedData
    {
        private const float PollRange = 64f;

        private readonly ChestDecorator _owner;
        /// <summary>
        /// Last attachment text and colour text read or written by this instance; both are null
        /// until the first save or change check.
        /// </summary>
        internal string SeenAttach;
        internal string SeenColours;

        internal ChestSavedData(ChestDecorator owner)
        {
            _owner = owner;
            ModLog.Verbose("ChestSavedData: created for '" + owner.name + "'");
        }

        internal string RawColours()
        {
            // null means unreadable because there is no valid ZDO, which is distinct from the
            // empty string returned when the key was never set.
            string raw = _owner.ValidZdo
                ? _owner.NView.GetZDO().GetString(ChestDecorator.ZdoKey, "")
                : null;
            ModLog.Verbose("ChestSavedData.RawColours: {0} character(s)", raw != null ? raw.Length : -1);
            return raw;
        }

        internal string RawAttach()
        {
            string raw = _owner.ValidZdo
                ? _owner.NView.GetZDO().GetString(ChestDecorator.AttachZdoKey, "")
                : null;
            ModLog.Verbose("ChestSavedData.RawAttach: {0} character(s)", raw != null ? raw.Length : -1);
            return raw;
        }

        internal Dictionary<string, PartColor> LoadColours()
        {
            string raw = RawColours();
            Dictionary<string, PartColor> colors = raw == null
                ? new Dictionary<string, PartColor>()
                : ChestColorData.Parse(raw);
            ModLog.Verbose("ChestSavedData.LoadColours: returns {0} colour(s) (readable={1})",
                colors.Count, raw != null);
            return colors;
        }

        internal bool SaveColours(IDictionary<string, PartColor> colors)
        {
            // When the chest data is not valid, nothing is written and the method returns false.
            bool applied = _owner.ValidZdo;
            if (applied)
            {
                _owner.NView.ClaimOwnership();
                string data = ChestColorData.Serialize(colors);
                _owner.NView.GetZDO().Set(ChestDecorator.ZdoKey, data);
                SeenColours = data;
            }
            ModLog.Verbose("ChestSavedData.SaveColours: returns {0} (colors={1})", applied, colors);
            return applied;
        }

        internal List<ChestAttachment> LoadAttachments()
        {
            string raw = RawAttach();
            List<ChestAttachment> attachments = raw == null
                ? new List<ChestAttachment>()
                : ChestAttachment.Parse(raw, ChestDecorator.HardMaxAttachments);
            ModLog.Verbose("ChestSavedData.LoadAttachments: returns {0} attachment(s) (readable={1})",
                attachments.Count, raw != null);
            return attachments;
        }

        internal bool SaveAttachments(IList<ChestAttachment> list)
        {
            bool applied = _owner.ValidZdo;
            if (applied)
            {
                _owner.NView.ClaimOwnership();
                string data = ChestAttachment.Serialize(list);
                _owner.NView.GetZDO().Set(ChestDecorator.AttachZdoKey, data);
                SeenAttach = data;
            }
            ModLog.Verbose("ChestSavedData.SaveAttachments: returns {0} (list={1})", applied, list);
            return applied;
        }

        internal bool InPollRange()
        {
            Player local = Player.m_localPlayer;
            // Squared distances avoid a square root: 64 squared is 4096, so a chest 50 units away
            // (2500) is in range and one 70 away (4900) is not. With no local player the check
            // passes.
            bool inRange = local == null || (_owner.transform.position - local.transform.position).sqrMagnitude <= PollRange * PollRange;
            ModLog.Verbose("ChestSavedData.InPollRange: returns {0} (range {1})", inRange, PollRange);
            return inRange;
        }

        internal bool ColoursChanged(out string colours)
        {
            colours = RawColours();
            // An unreadable chest gives null, which differs from any seen text and so reports one
            // change; the new text then becomes the baseline.
            bool changed = colours != SeenColours;
            if (changed)
                SeenColours = colours;
            ModLog.Verbose("ChestSavedData.ColoursChanged: returns {0}", changed);
            return changed;
        }

        internal bool AttachChanged(out string attach)
        {
            attach = RawAttach();
            // Unlike ColoursChanged, this does not update SeenAttach, so it keeps returning true
            // until SaveAttachments or another writer of SeenAttach brings the two in line.
            bool changed = attach != SeenAttach;
            ModLog.Verbose("ChestSavedData.AttachChanged: returns {0}", changed);
            return changed;
        }
    }
}
