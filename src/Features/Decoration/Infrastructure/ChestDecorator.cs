/*
 * Runs on each chest and keeps its colours and attachments in step with the chest's synced ZDO
 * strings. Awake finds the chest's ZNetView and builds the helpers: a painter that shares the
 * renderer list and zone map the part scan fills, an attachment view, an edit lock, cost
 * accounting and saved-data access. Start shows the saved state and starts a staggered one-second
 * poll. The poll compares the ZDO strings with the last ones seen, re-applies what changed, then
 * runs the cost pass. BeginEdit pauses the poll and EndEdit reloads from the ZDO. OnDestroy stops
 * the poll, releases the lock and frees material clones.
 */
using System.Collections.Generic;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Colours.Infrastructure;
using UnityEngine;
using KydlCore.Common;
using ChestDecor.Configuration;
using ChestDecor.Core;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    /// <summary>
    ///   Put on every chest. Finds the colourable parts, applies the saved colours and
    ///   attachments, and polls the ZDO on a staggered interval so changes other players
    ///   saved show up.
    /// </summary>
    public class ChestDecorator : MonoBehaviour
    {
        /// <summary>
        ///   ZDO string holding the saved colours for this chest.
        /// </summary>
        public static string ZdoKey { get; } = "ChestDecor_Colors";

        /// <summary>
        ///   ZDO string holding the saved attachments of this chest (format in <see cref="ChestAttachment"/>).
        /// </summary>
        public static string AttachZdoKey { get; } = "ChestDecor_Attach";

        /// <summary>
        ///   The most attachments a chest may carry at all - the configured cap is clamped to this.
        /// </summary>
        public static int HardMaxAttachments { get; } = 8;

        public static float LockHeartbeatSeconds { get; } = 2f;
        /// <summary>
        /// Outcome of an edit-lock attempt; TryLock wraps it in a LockAttempt together with the
        /// busy holder's name.
        /// </summary>
        public enum LockResult
        {
            /// <summary>
            ///   The edit lock was free and the caller now holds it.
            /// </summary>
            Acquired,

            /// <summary>
            ///   Somebody else is editing right now.
            /// </summary>
            Busy,

            /// <summary>
            ///   The lock could not be taken.
            /// </summary>
            Unavailable
        }
        /// <summary>
        /// One colourable part found by the scan; EnsureScanned fills _slots with these and the
        /// menu reads them through Slots.
        /// </summary>
        public sealed class Slot
        {
            /// <summary>
            ///   Best name found for this slot.
            /// </summary>
            internal string DisplayName { get; set; }

            /// <summary>
            ///   Stable key of this slot, keys the saved colours.
            /// </summary>
            internal string Key { get; set; }

            /// <summary>
            ///   Colour this slot had originally.
            /// </summary>
            internal Color OriginalColor { get; set; }
        }

        /// <summary>
        /// Unity's standard shader property names for the main colour and the main texture.
        /// </summary>
        internal const string ColorProperty = "_Color";
        internal const string MainTexProperty = "_MainTex";

        // Poll stagger: chests loaded together must not all poll in the same frame.
        private const float FirstPollMin = 0.5f;
        private const float FirstPollMax = 1.5f;
        /// <summary>
        /// After the first poll each chest polls once per second and keeps its random offset: a
        /// chest first polled at 0.7 s polls again at 1.7 s, 2.7 s and so on.
        /// </summary>
        private const float PollInterval = 1f;

        /// <summary>
        /// The scan fills these three collections. The painter got these same instances in Awake,
        /// so it sees the scan's results without being handed them again.
        /// </summary>
        private readonly List<ChestDecoratorRendererInfo> _renderers = new List<ChestDecoratorRendererInfo>();
        private readonly List<Slot> _slots = new List<Slot>();
        private readonly Dictionary<string, ZoneMap> _zones = new Dictionary<string, ZoneMap>();

        private ChestAttachmentAccounts _accounts;
        private ChestSavedData _data;
        /// <summary>
        /// True between BeginEdit and EndEdit; while it is set, PollRemote returns without reading
        /// the ZDO.
        /// </summary>
        private bool _editing;
        private ChestEditLock _lock;
        private ChestPainter _painter;
        /// <summary>
        /// Guards EnsureScanned so the chest's parts are scanned once.
        /// </summary>
        private bool _scanned;
        private ChestAttachmentView _view;

        /// <summary>
        ///   The vanilla Container of this chest.
        /// </summary>
        public Container Container { get; private set; }

        /// <summary>
        ///   Slots available for the menu. Scans lazily on first access.
        /// </summary>
        public IReadOnlyList<Slot> Slots
        {
            get
            {
                // Scans on first read, so the menu can list slots even if no colours were ever
                // applied.
                EnsureScanned();
                return _slots;
            }
        }

        /// <summary>
        /// Each check needs the one before it: the view must exist, be valid and have a ZDO before
        /// any saved string can be read.
        /// </summary>
        private bool Valid
            => NView is not null
               && NView.IsValid()
               && NView.GetZDO() is not null;

        internal ZNetView NView { get; private set; }

        /// <summary>
        ///   Whether the sync object is alive - the accounts check it before they refund.
        /// </summary>
        internal bool ValidZdo => Valid;

        /// <summary>
        ///   Whether this chest may be decorated right now: either any chest, or only
        ///   player built ones when the only-player-built setting is on.
        /// </summary>
        public bool CanBeDecorated
        {
            get
            {
                if (!Valid)
                {
                    return false;
                }

                if (!ModSettings.OnlyPlayerBuilt.Value)
                {
                    return true;
                }

                // With the setting on, a chest whose ZDO has no "creator" value reads 0 and is
                // refused; any non-zero creator passes.
                return NView.GetZDO().GetLong("creator", 0L) != 0L;
            }
        }

        /// <summary>
        ///   The configured attachment cap, clamped between one and <see cref="HardMaxAttachments"/>.
        /// </summary>
        public static int MaxAttachments
            => Mathf.Clamp(ModSettings.MaxAttachments.Value, 1, ChestDecorator.HardMaxAttachments);

        /// <summary>
        ///   The visual root of this chest: the ZNetView's transform, or this one when there is none.
        /// </summary>
        internal Transform ModelRoot
            => NView != null ? NView.transform : transform;

        /// <summary>
        ///   Bounds of this chest's own meshes in its own space.
        /// </summary>
        public Bounds LocalBounds => _view.LocalBounds;

        private void Awake()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ChestDecorator.Awake: chest " + gameObject.name);

            Container = GetComponent<Container>();
            // Taken from the parent, so the ZNetView can sit on this object or on any ancestor.
            NView = GetComponentInParent<ZNetView>();
            // Every helper is built here, before Start, because ApplySaved in Start already needs
            // _data, _painter and _view.
            _painter = new ChestPainter(_renderers, _zones);
            _view = new ChestAttachmentView(this);
            _lock = new ChestEditLock(this);
            _accounts = new ChestAttachmentAccounts(this);
            _data = new ChestSavedData(this);
        }

        private void Start()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestDecorator.Start: chest {gameObject.name}, zdo view={NView != null}");
            // Saved state is shown before the poll starts, and ApplySaved sets the seen strings,
            // so the first poll finds nothing new unless another player saved in between.
            ApplySaved();
            // Called by method name, and stopped again by CancelInvoke in OnDestroy.
            InvokeRepeating(nameof(PollRemote), UnityEngine.Random.Range(FirstPollMin, FirstPollMax), PollInterval);
        }

        /// <summary>
        ///   Stops the poll, releases any edit lock, and drops the material clones this chest
        ///   owns.
        /// </summary>
        private void OnDestroy()
        {
            // Stops PollRemote first, so it cannot run on a chest being torn down.
            CancelInvoke();
            // Releases the lock if this client holds it, so other players can edit the chest
            // again; Unlock itself copes with a lock that was never created.
            Unlock();
            _painter?.DestroyClones();
            ModLog.Verbose($"ChestDecorator: '{name}' destroyed (lock released, material clones freed)");
        }

        /// <summary>
        ///   Remembers the attachment data as already seen, so the poll does not apply it again.
        /// </summary>
        internal void NoteAttachSeen(string data)
        {
            _data.SeenAttach = data;
            ModLog.Verbose($"ChestDecorator.NoteAttachSeen: {data?.Length ?? -1} character(s)");
        }

        /// <summary>
        ///   Finds the decorable parts once.
        /// </summary>
        private void EnsureScanned()
        {
            if (_scanned)
            {
                if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.EnsureScanned:154", RuleLog.StatusSeconds, $"ChestDecorator.EnsureScanned: returns - when _scanned: _scanned={_scanned}");
                return;
            }

            // Set before the scan runs, so each chest makes one scan attempt.
            _scanned = true;
            // The model root, so the scan covers the same parts the editor paints.
            ChestPartScanner.Scan(
                NView != null ? NView.gameObject : gameObject,
                IsAttachment,
                _slots,
                _renderers,
                _zones);
            ModLog.Verbose($"ChestDecorator: '{name}' scanned - {_slots.Count} colourable part(s), "
                + $"{_renderers.Count} renderer(s), {_zones.Count} split texture(s)");
        }

        /// <summary>
        ///   Key of one zone of a slot.
        /// </summary>
        internal static string ZoneKey(string materialKey, int zone)
        {
            string key = ChestPartScanner.ZoneKey(materialKey, zone);
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.ZoneKey:314", RuleLog.StatusSeconds, $"ChestDecorator.ZoneKey: returns {key}");
            return key;
        }
        /// <summary>
        ///   Applies colours by slot key. Lazily scans, so it works before any menu opened.
        /// </summary>
        public void Apply(IDictionary<string, PartColor> colors)
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.Apply", RuleLog.StatusSeconds, $"ChestDecorator.Apply(colors={colors})");
            // Before any scan, an empty or null set has nothing to paint, so the scan is put off;
            // once scanned, even an empty set goes on to the painter.
            if (!_scanned && (colors == null || colors.Count == 0))
            {
                if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.Apply:174", RuleLog.StatusSeconds, $"ChestDecorator.Apply: returns - inputs (colors={colors})");
                return;
            }

            EnsureScanned();
            _painter.Paint(colors);
        }

        /// <summary>
        ///   Reads the saved colours out of the ZDO.
        /// </summary>
        public Dictionary<string, PartColor> LoadSaved()
        {
            Dictionary<string, PartColor> set = _data.LoadColours();
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.LoadSaved", RuleLog.StatusSeconds, $"ChestDecorator.LoadSaved: returns {set.Count} colour(s)");
            return set;
        }

        /// <summary>
        ///   Reads the saved colours from the ZDO and applies them, then the saved attachments.
        ///   Nothing readable means nothing is shown.
        /// </summary>
        public void ApplySaved()
        {
            string raw = _data.RawColours();
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.ApplySaved", RuleLog.StatusSeconds, $"ChestDecorator.ApplySaved: readable={raw != null}, editing={_editing}");
            // Unreadable colour data also skips ApplySavedAttachments below, so neither colours
            // nor attachments are shown by this call.
            if (raw is null)
            {
                ModLog.Verbose($"ChestDecorator.ApplySaved: returns nothing to show (raw={raw})");
                return;
            }

            // Recorded before applying, so the poll compares later ZDO reads against this string
            // and does not paint it again.
            _data.SeenColours = raw;
            Apply(ChestColorData.Parse(raw));
            ApplySavedAttachments();
        }

        /// <summary>
        ///   Tries to take the edit lock for `player`; the attempt also names who holds it when
        ///   it is busy.
        /// </summary>
        public LockAttempt TryLock(Player player)
        {
            LockResult result = _lock.TryLock(player, out string busy);
            LockAttempt attempt = new LockAttempt(result, busy);
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.TryLock:615", RuleLog.StatusSeconds, $"ChestDecorator.TryLock: returns {result} (holder {busy ?? "<none>"})");
            return attempt;
        }

        /// <summary>
        ///   Returns whether this client holds the current edit lock.
        /// </summary>
        public bool HoldsLock()
        {
            // False when there is no lock object.
            bool holds = _lock != null && _lock.HoldsLock();
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.HoldsLock:620", RuleLog.StatusSeconds, $"ChestDecorator.HoldsLock: returns {holds}");
            return holds;
        }

        public string LockHolderName()
        {
            string name = _lock != null
                ? _lock.LockHolderName()
                : null;
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.LockHolderName:625", RuleLog.StatusSeconds, $"ChestDecorator.LockHolderName: returns {name}");
            return name;
        }

        /// <summary>
        ///   Keeps the own lock fresh, and checks that this client still holds it. Returns false
        ///   when the lock is gone.
        /// </summary>
        public bool Heartbeat()
        {
            bool held = _lock != null && _lock.Heartbeat();
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.Heartbeat:630", RuleLog.StatusSeconds, $"ChestDecorator.Heartbeat: returns {held}");
            return held;
        }

        /// <summary>
        ///   Releases the edit lock.
        /// </summary>
        public void Unlock()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestDecorator.Unlock: lock held={_lock != null}");
            if (_lock != null)
            {
                _lock.Unlock();
            }
        }

        /// <summary>
        ///   Reads the saved attachments out of the ZDO.
        /// </summary>
        internal List<ChestAttachment> LoadSavedAttachments()
        {
            List<ChestAttachment> list = _data.LoadAttachments();
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.LoadSavedAttachments", RuleLog.StatusSeconds, $"ChestDecorator.LoadSavedAttachments: returns {list.Count} attachment(s)");
            return list;
        }

        /// <summary>
        ///   Reads the saved attachments from the ZDO and shows them. Nothing readable means
        ///   nothing is shown.
        /// </summary>
        private void ApplySavedAttachments()
        {
            string raw = _data.RawAttach();
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.ApplySavedAttachments", RuleLog.StatusSeconds, $"ChestDecorator.ApplySavedAttachments: readable={raw != null}");
            if (raw is null)
            {
                ModLog.Verbose($"ChestDecorator.ApplySavedAttachments: returns nothing to show (raw={raw})");
                return;
            }

            // Marked as seen before showing, for the same reason as the colours in ApplySaved.
            _data.SeenAttach = raw;
            // At most HardMaxAttachments entries are read, whatever the string holds.
            ShowAttachments(ChestAttachment.Parse(raw, ChestDecorator.HardMaxAttachments));
        }
        /// <summary>
        ///   Hands the materials of this chest's attachments back once, to `recipient` - or drops
        ///   them on the ground at the chest when there is no recipient. `cause` reads in the log.
        /// </summary>
        internal void RefundAttachmentsOnDestroy(Player recipient, string cause)
        {
            ModLog.Verbose($"ChestDecorator.RefundAttachmentsOnDestroy: recipient={recipient}, cause={cause}");
            // Ownership, validity and the refund setting are all checked inside the accounts, not
            // here.
            _accounts.RefundOnDestroy(recipient, cause);
        }
        /// <summary>
        ///   Saves the attachments to the ZDO.
        /// </summary>
        internal bool SaveAttachments(IList<ChestAttachment> list)
        {
            bool saved = _data.SaveAttachments(list);
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.SaveAttachments", RuleLog.StatusSeconds, $"ChestDecorator.SaveAttachments: returns {saved} (list={list})");
            return saved;
        }
        /// <summary>
        ///   Saves the colours to the ZDO and applies them when the save worked.
        /// </summary>
        public bool Save(IDictionary<string, PartColor> colors)
        {
            bool saved = _data.SaveColours(colors);
            // Painted only after a successful save, so what this client shows matches what others
            // will read from the ZDO.
            if (saved)
            {
                Apply(colors);
            }

            ModLog.Verbose($"ChestDecorator.Save: returns {saved} (colors={colors})");
            return saved;
        }

        /// <summary>
        ///   Pause the poll while the menu is open so the local sample is not undone.
        /// </summary>
        public void BeginEdit()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestDecorator.BeginEdit: was editing={_editing}");
            // Keeps the poll from overwriting the local preview with the ZDO state while the menu
            // is open.
            _editing = true;
        }

        /// <summary>
        ///   Resume the poll, and read the data other players may have saved meanwhile.
        /// </summary>
        public void EndEdit()
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.EndEdit", RuleLog.StatusSeconds, $"ChestDecorator.EndEdit: was editing={_editing}");
            _editing = false;
            // Re-reads the ZDO, which both picks up other players' saves and replaces any preview
            // that was never saved.
            ApplySaved();
        }

        private void PollRemote()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestDecorator.PollRemote: editing={_editing}, valid={Valid}");
            // Also skipped when _data.InPollRange() is false; the cost pass below is skipped as
            // well in each of these cases.
            if (_editing || !Valid || !_data.InPollRange())
            {
                ModLog.Verbose($"ChestDecorator.PollRemote: returns nothing to do (editing={_editing}, valid={Valid})");
                return;
            }

            // Colours first, then attachments.
            if (_data.ColoursChanged(out string rawColours))
            {
                // Applies the parsed colours directly; the attachment string is handled separately
                // below.
                Apply(ChestColorData.Parse(rawColours));
            }

            if (_data.AttachChanged(out string rawAttach))
            {
                // Re-reads the attachment string and marks it seen inside ApplySavedAttachments,
                // instead of using rawAttach.
                ApplySavedAttachments();
            }

            // Runs on every poll that gets this far, with whatever AttachChanged put out;
            // RecordUnrecordedCosts skips null, empty or already checked data.
            _accounts.RecordUnrecordedCosts(NView.GetZDO(), rawAttach);
        }

        /// <summary>
        ///   Whether a child of this chest belongs to an attachment rather than to the chest's
        ///   own parts.
        /// </summary>
        private bool IsAttachment(Transform t)
        {
            bool attachment = _view != null && _view.IsAttachment(t);
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.IsAttachment:585", RuleLog.StatusSeconds, $"ChestDecorator.IsAttachment: returns {attachment}");
            return attachment;
        }
        /// <summary>
        ///   Brings the spawned attachments in step with `list`.
        /// </summary>
        internal void ShowAttachments(IList<ChestAttachment> list)
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.ShowAttachments", RuleLog.StatusSeconds, $"ChestDecorator.ShowAttachments(list={list})");
            // The view brings the spawned attachments in step with the list.
            _view.ShowAttachments(list);
        }
        /// <summary>
        /// Bounds of one attachment as the view computes them.
        /// </summary>
        internal Bounds ExtentOf(ChestAttachment a)
        {
            Bounds extent = _view.ExtentOf(a);
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.ExtentOf:602", RuleLog.StatusSeconds, $"ChestDecorator.ExtentOf: returns {extent}");
            return extent;
        }
        /// <summary>
        ///   Transform a fresh attachment of `prefab` starts with; `index` spreads several new
        ///   pieces apart.
        /// </summary>
        internal ChestAttachment CreateDefault(string prefab, int index)
        {
            // The view builds the attachment; this only forwards to it.
            ChestAttachment attachment = _view.CreateDefault(prefab, index);
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorator.CreateDefault:610", RuleLog.StatusSeconds, $"ChestDecorator.CreateDefault: returns {attachment}");
            return attachment;
        }
    }
}
