using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>Per-container component. Paints colored prefab parts from ZDO data.</summary>
    public class ChestDecorator : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the serialized part colours; changing it makes every chest saved under
        /// the old key look vanilla again.
        /// </summary>
        public const string ZdoKey = "ChestDecor_Colors";
        internal const string ColorProperty = "_Color";
        internal const string MainTexProperty = "_MainTex";

        private Container _container;
        private ZNetView _nview;

        // The colourable parts with their original colour, filled by the scan.
        public class Slot
        {
            public string Key;
            public string DisplayName;
            public Color OriginalColor;
        }
        private readonly List<Slot> _slots = new List<Slot>();
        private readonly List<ChestDecoratorRendererInfo> _renderers = new List<ChestDecoratorRendererInfo>();
        private readonly Dictionary<string, ZoneMap> _zones = new Dictionary<string, ZoneMap>();

        private ChestPainter _painter;
        private ChestAttachmentView _view;
        private ChestEditLock _lock;

        /// <summary>
        /// Set before the scan runs, so a scan that finds nothing is not repeated on each call.
        /// </summary>
        private bool _scanned;
        private bool _editing;                // while the editor is open: no remote polling
        private string _lastSeenZdo;          // raw color string from the ZDO, for the poll
        public const string AttachZdoKey = "ChestDecor_Attach";     // attachments, see ChestAttachment
        public const int HardMaxAttachments = 8;
        private string _lastSeenAttach;       // raw attachment string from the ZDO, for the poll
        private string _costCheckedFor;       // the ChestDecor_Attach value last examined for un-recorded costs
        /// <summary>
        /// Compared as a squared distance in PollRemote, so 64 means 4096 in squared units.
        /// </summary>
        private const float PollRange = 64f;  // beyond this a chest is not repainted

        public Container Container { get { return _container; } }
        public IReadOnlyList<Slot> Slots { get { EnsureScanned(); return _slots; } }

        /// <summary>Attaches the decorator to a placed chest, unless it is something else.
        /// Called from Container.Awake, so chests placed before the mod was installed get it too.</summary>
        public static void Attach(Container container)
        {
            // Container.Awake can run more than once for the same object, so a second decorator is
            // never added.
            if (container == null || container.GetComponent<ChestDecorator>() != null)
                return;
            if (!IsChest(container))
                return;

            // The ZNetView sits on the piece root, not on the container's own GameObject, hence
            // the parent lookup.
            ZNetView view = container.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid())
                return;
            // only containers that belong to a built piece
            if (container.GetComponentInParent<Piece>() == null)
                return;

            container.gameObject.AddComponent<ChestDecorator>();
        }

        private static bool IsChest(Container container)
        {
            if (container.m_wagon != null)
                return false;

            // carts
            if (container.GetComponentInParent<Vagon>() != null)
                return false;

            // ship storage
            if (container.GetComponentInParent<Ship>() != null)
                return false;

            // obliterators
            if (container.GetComponentInParent<Incinerator>() != null)
                return false;

            Piece piece = container.GetComponentInParent<Piece>();
            // Falls back to the container's own name when no Piece is found; the match ignores
            // case and checks for a substring.
            string name = piece != null ? piece.gameObject.name : container.gameObject.name;
            if (name.IndexOf("cargocrate", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            return true;
        }

        private void Awake()
        {
            _container = GetComponent<Container>();
            // Every ZDO read and write in this class goes through this view; when it is null,
            // Valid is false and they are skipped.
            _nview = GetComponentInParent<ZNetView>();      // on the root, not the parts
            // The painter and the decorator share the same renderer and zone lists, so the scan
            // fills what the painter paints.
            _painter = new ChestPainter(_renderers, _zones);
            _view = new ChestAttachmentView(this);
            _lock = new ChestEditLock(this);
        }

        private void Start()
        {
            ApplySaved();
            // The random first delay spreads the one-second polls of many chests loaded together
            // across frames.
            InvokeRepeating(nameof(PollRemote), UnityEngine.Random.Range(0.5f, 1.5f), 1f);
        }

        private void OnDestroy()
        {
            // Unlock runs before the clones are freed so the shared lock keys are cleared while
            // the ZDO may still be valid.
            CancelInvoke();
            Unlock();
            _painter?.DestroyClones();
            ModLog.Verbose(string.Format(
                "ChestDecorator: '{0}' destroyed (lock released, material clones freed)", name));
        }

        private bool Valid
        {
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO() != null; }
        }

        internal ZNetView NView { get { return _nview; } }
        internal bool ValidZdo { get { return Valid; } }

        /// <summary>With 'OnlyPlayerBuilt' on, only chests that have a creator can be decorated.
        /// Read per call, so a settings change takes effect at once.</summary>
        public bool CanBeDecorated
        {
            get
            {
                if (!Valid)
                    return false;
                if (!ModSettings.OnlyPlayerBuilt.Value)
                    return true;
                // A creator id of 0 is taken to mean the chest was not built by a player.
                return _nview.GetZDO().GetLong("creator", 0L) != 0L;
            }
        }

        // --- scanning ------------------------------------------------------

        private void EnsureScanned()
        {
            if (_scanned)
                return;
            _scanned = true;

            // from the root, not the container's own GameObject, so all parts of the model are found
            ChestPartScanner.Scan(
                _nview != null ? _nview.gameObject : gameObject,
                IsAttachment, _slots, _renderers, _zones);
            ModLog.Verbose(string.Format(
                "ChestDecorator: '{0}' scanned - {1} colourable part(s), {2} renderer(s), {3} split texture(s)",
                name, _slots.Count, _renderers.Count, _zones.Count));
        }

        internal static string ZoneKey(string materialKey, int zone)
        {
            return ChestPartScanner.ZoneKey(materialKey, zone);
        }

        /// <summary>Applies a part->color mapping. Parts not mentioned stay untouched.</summary>
        public void Apply(IDictionary<string, PartColor> colors)
        {
            // An unscanned chest with no colours already shows the vanilla look, so the costly
            // scan is put off until colours exist.
            if (!_scanned && (colors == null || colors.Count == 0))
                return;   // nothing to do, skip the scan
            EnsureScanned();
            _painter.Paint(colors);
        }

        /// <summary>The colours currently stored on the ZDO.</summary>
        public Dictionary<string, PartColor> LoadSaved()
        {
            if (!Valid)
                return new Dictionary<string, PartColor>();
            return ChestColorData.Parse(_nview.GetZDO().GetString(ZdoKey, ""));
        }

        /// <summary>Applies what the ZDO holds (vanilla look when empty).</summary>
        public void ApplySaved()
        {
            if (!Valid)
                return;
            _lastSeenZdo = _nview.GetZDO().GetString(ZdoKey, "");
            Apply(ChestColorData.Parse(_lastSeenZdo));
            ApplySavedAttachments();
        }

        /// <summary>Writes the colours onto the ZDO (synced to everyone in range), then
        /// applies them locally. Returns false when the container is not valid.</summary>
        public bool Save(IDictionary<string, PartColor> colors)
        {
            if (!Valid)
                return false;

            // Ownership is claimed first so that the Set lands on the owner's ZDO and is synced to
            // others.
            _nview.ClaimOwnership();
            string serialized = ChestColorData.Serialize(colors);
            _nview.GetZDO().Set(ZdoKey, serialized);
            // Updated here so the next poll does not read our own write back as a remote change.
            _lastSeenZdo = serialized;
            Apply(colors);
            return true;
        }

        // --- editor session --------------------------------------------------

        /// <summary>Enter/leave the editor: the per-second ZDO poll stays off while it is open,
        /// so the editor owns the chest's colours and attachments (see PollRemote).</summary>
        public void BeginEdit()
        {
            _editing = true;
        }

        public void EndEdit()
        {
            _editing = false;
            // Changes other players made while the editor was open are picked up here, since
            // polling was off.
            ApplySaved();   // repaint with whatever is stored now
        }

        /// <summary>Applies a remote ZDO change to a nearby chest. Skipped while the editor is
        /// open (see BeginEdit).</summary>
        private void PollRemote()
        {
            if (_editing || !Valid)
                return;
            Player player = Player.m_localPlayer;
            // With no local player, as on a dedicated server, the distance check is skipped and
            // the chest is polled.
            if (player != null
                && (transform.position - player.transform.position).sqrMagnitude > PollRange * PollRange)
                return;

            ZDO zdo = _nview.GetZDO();
            string remote = zdo.GetString(ZdoKey, "");
            if (remote != _lastSeenZdo)
            {
                _lastSeenZdo = remote;
                Apply(ChestColorData.Parse(remote));
            }
            string remoteAtt = zdo.GetString(AttachZdoKey, "");
            // A change here is not recorded in this method; ApplySavedAttachments updates
            // _lastSeenAttach itself.
            if (remoteAtt != _lastSeenAttach)
            {
                ApplySavedAttachments();
            }
            // Runs on every poll, but returns at once for a value it has already examined.
            RecordUnrecordedCosts(zdo, remoteAtt);
        }

        /// <summary>Writes the cost onto paid attachments that were saved without it. Only the
        /// owner does this, while no other editor holds the lock and once the catalog is built.</summary>
        private void RecordUnrecordedCosts(ZDO zdo, string data)
        {
            if (string.IsNullOrEmpty(data) || data == _costCheckedFor)
                return;     // examined already
            // Returning without setting _costCheckedFor makes the next poll try again once the
            // catalog is built.
            if (!AttachCatalog.IsBuilt)     // before that nothing can be resolved: return without marking
                return;
            // Skipped while another player edits, so this write cannot race that player's save.
            if (!_nview.IsOwner() || LockHolderName() != null)
                return;
            var list = ChestAttachment.Parse(data, HardMaxAttachments);
            int recorded = 0;
            foreach (var a in list)
            {
                if (a == null || !a.Paid || a.Cost != null)
                    continue;       // free, or recorded already
                AttachEntry entry = AttachCatalog.FindIfBuilt(a.Prefab);
                if (entry == null)  // prefab unknown: stays uncosted
                    continue;
                a.Cost = AttachPayment.CostOf(entry);
                recorded++;
            }
            if (recorded > 0)
            {
                data = ChestAttachment.Serialize(list);
                zdo.Set(AttachZdoKey, data);
                _lastSeenAttach = data;
                ModLog.Verbose(string.Format("Recorded the paid cost of {0} older attachment(s) on a chest.", recorded));
            }
            // Marks the value written here, so the poll that reads it back does not examine it
            // again.
            _costCheckedFor = data;
        }

        /// <summary>
        /// The setting is clamped to 1..8; parsing always uses the hard cap of 8, so a lowered
        /// setting does not cut off saved attachments.
        /// </summary>
        public int MaxAttachments { get { return Mathf.Clamp(ModSettings.MaxAttachments.Value, 1, HardMaxAttachments); } }
        internal Transform ModelRoot
        {
            get { return _nview != null ? _nview.transform : transform; }
        }

        /// <summary>Whether a transform is one of our attachment markers (never colorable).</summary>
        private bool IsAttachment(Transform t)
        {
            return _view != null && _view.IsAttachment(t);
        }
        public void ShowAttachments(IList<ChestAttachment> list) { _view.ShowAttachments(list); }

        // --- placement ---------------------------------------------------------

        public Bounds  LocalBounds { get { return _view.LocalBounds; } }
        public Bounds  ExtentOf(ChestAttachment a) { return _view.ExtentOf(a); }
        public ChestAttachment CreateDefault(string prefab, int index) { return _view.CreateDefault(prefab, index); }

        // --- editor lock: one editor session per chest ------------------------

        /// <summary>Outcome of <see cref="TryLock"/>; the page reads it to report in its own way.</summary>
        public enum LockResult
        {
            Acquired,
            /// <summary>Another player's editor holds it; <see cref="TryLock"/> fills the holder name.</summary>
            Busy,
            /// <summary>No player or no valid ZDO.</summary>
            Unavailable,
        }

        /// <summary>Interval for refreshing the editor lock (see <see cref="ChestEditLock"/>).</summary>
        public const float LockHeartbeatSeconds = ChestEditLock.LockHeartbeatSeconds;

        public LockResult TryLock(Player player, out string holder) { return _lock.TryLock(player, out holder); }
        public bool HoldsLock() { return _lock != null && _lock.HoldsLock(); }
        public string LockHolderName() { return _lock != null ? _lock.LockHolderName() : null; }
        public bool Heartbeat() { return _lock != null && _lock.Heartbeat(); }
        public void Unlock() { if (_lock != null) _lock.Unlock(); }

        // --- attachments ---------------------------------------------------

        /// <summary>The attachments stored on the ZDO (empty when there are none).</summary>
        public List<ChestAttachment> LoadSavedAttachments()
        {
            if (!Valid)
                return new List<ChestAttachment>();
            return ChestAttachment.Parse(_nview.GetZDO().GetString(AttachZdoKey, ""), HardMaxAttachments);
        }

        /// <summary>Applies what the ZDO holds, syncing the poll's compare key.</summary>
        private void ApplySavedAttachments()
        {
            if (!Valid)
                return;
            _lastSeenAttach = _nview.GetZDO().GetString(AttachZdoKey, "");
            ShowAttachments(ChestAttachment.Parse(_lastSeenAttach, HardMaxAttachments));
        }

        /// <summary>Refunds the paid attachments when this chest is destroyed or removed, see
        /// <see cref="ChestAttachmentDestroyRefundPatch"/>. Materials the recipient cannot carry
        /// are dropped near the chest.</summary>
        internal void RefundAttachmentsOnDestroy(Player recipient, string cause)
        {
            if (!ModSettings.RefundOnRemove.Value || !Valid)
                return;
            // Only the owner refunds, so each refund is paid once and not once per nearby peer.
            if (!_nview.IsOwner())
                return; // only the owner's instance refunds
            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
                return;
            string data = zdo.GetString(AttachZdoKey, "");
            if (string.IsNullOrEmpty(data))
                return;
            var list = ChestAttachment.Parse(data, HardMaxAttachments);
            if (list.Count == 0)
                return;

            Vector3 origin = ModelRoot.position;
            ModLog.Verbose(string.Format(
                "Chest {0}: refunding {1} attachment(s) ", cause, list.Count)
                + (recipient != null
                    ? "to " + recipient.GetPlayerName()
                    : "on the ground at the chest") + ".");
            // A copy, so the loop can change it while it iterates over the parsed list.
            var remaining = new List<ChestAttachment>(list);
            foreach (var a in list)
            {
                List<PaidMaterial> outstanding = null;
                if (a != null && a.Paid && !string.IsNullOrEmpty(a.Prefab))
                {
                    var owed = AttachPayment.OwedMaterials(a);
                    outstanding = AttachPayment.Give(a.Prefab, owed, recipient, origin);
                    // recipient full: drop the surplus on the ground at the chest
                    if (outstanding.Count > 0 && recipient != null)
                        outstanding = AttachPayment.Give(a.Prefab, outstanding, null, origin);
                }
                // outstanding left over: keep the remainder on the chest so the next attempt
                // retries only that
                if (outstanding != null && outstanding.Count > 0)
                {
                    // The clone holds only what is still owed; the original entry is left
                    // unchanged for IndexOf.
                    ChestAttachment kept = a.Clone();
                    kept.Cost = outstanding;
                    remaining[remaining.IndexOf(a)] = kept;
                    ModLog.Warn(string.Format(
                        "Refund of '{0}' is incomplete; {1} material(s) are kept on the chest for another attempt.",
                        a.Prefab, outstanding.Count));
                }
                else
                {
                    remaining.Remove(a);
                }
                // saved per attachment
                string serialized = ChestAttachment.Serialize(remaining);
                // Saved after each attachment, so if a later refund throws, the ones already paid
                // are not paid again.
                zdo.Set(AttachZdoKey, serialized);
                _lastSeenAttach = serialized;
            }
        }

        /// <summary>Writes the attachment list onto the ZDO (synced to nearby peers).
        /// Returns false when the container is not valid.</summary>
        public bool SaveAttachments(IList<ChestAttachment> list)
        {
            if (!Valid)
                return false;
            // Does not repaint; the caller shows the attachments itself.
            _nview.ClaimOwnership();
            string data = ChestAttachment.Serialize(list);
            _nview.GetZDO().Set(AttachZdoKey, data);
            _lastSeenAttach = data;
            return true;
        }
    }
}
