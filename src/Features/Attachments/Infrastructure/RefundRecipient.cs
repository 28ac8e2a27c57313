/*
 * Works out which player should get a refund, and a readable cause, when an attachment is
 * destroyed by a hit or removed through a remote call. FromHit reads the attacker from the hit,
 * while FromRpcSender tries three lookups in turn: the local machine's id, a player whose
 * character object is owned by the sender, and the player id stored on the sender's character.
 * Each lookup catches its own exceptions and returns null or false, so one failure falls through
 * to the next. Both entry points always set cause, also when they return null.
 */
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Features.Attachments.Infrastructure;

internal static class RefundRecipient
{
    /// <summary>
    /// A null hit means no damage source, so nobody is refunded. A Player attacker is returned. Any
    /// other attacker, or none at all, gives null, with the cause naming the attacker's object when
    /// there is one.
    /// </summary>
    internal static Player FromHit(HitData hit, out string cause)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FromHit(hit={hit})");

        if (hit == null)
        {
            cause = "destroyed without an attacker (collapse, decay or another mod)";
            if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FromHit: returns null - inputs (hit={hit})");
            return null;
        }

        Character attacker = hit.GetAttacker();
        // The as cast yields null for non-player characters such as creatures, so they take the
        // null branch below.
        Player killer = attacker as Player;
        if (killer != null)
        {
            cause = "destroyed by " + killer.GetPlayerName();
            if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FromHit: returns {killer}");
            return killer;
        }

        cause = attacker != null
            ? "destroyed by " + attacker.name
            : "destroyed by damage without an attacker";
        if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FromHit: returns null - inputs (hit={hit})");
        return null;
    }

    internal static Player FromRpcSender(long sender, out string cause)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FromRpcSender(sender={sender})");

        // Set before any check so every return path leaves a cause, and it is replaced only once a
        // player is found.
        cause = "removed by an unidentified player";
        // A zero sender is treated as no sender, and no lookup is tried.
        if (sender == 0L)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FromRpcSender: returns null - inputs (sender={sender})");
            return null;
        }

        Player removedBy = null;
        // Each later lookup runs only while removedBy is still null. For example, if the id
        // matches this machine but there is no local player yet, the two remote lookups still run.
        if (IsThisMachine(sender)) removedBy = Player.m_localPlayer;
        if (removedBy == null) removedBy = FindByCharacterOwner(sender);
        if (removedBy == null) removedBy = FindByPeer(sender);
        if (removedBy != null) cause = "removed by " + removedBy.GetPlayerName();
        if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FromRpcSender: returns {removedBy}");
        return removedBy;
    }

    /// <summary>
    /// Compares the id with this machine's network UID. Any exception during the comparison counts
    /// as not local.
    /// </summary>
    private static bool IsThisMachine(long peerId)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.IsThisMachine(peerId={peerId})");
        try
        {
            bool localPeer = peerId == ZNet.GetUID();
            if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.IsThisMachine: returns {localPeer}");
            return localPeer;
        }
        catch (System.Exception exception)
        {
            ModLog.Verbose($"RefundRecipient.IsThisMachine: {exception.GetType().FullName}: {exception.Message} (peerId={peerId}) - not this machine");
            if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.IsThisMachine: returns false - inputs (peerId={peerId})");
            return false;
        }
    }

    /// <summary>
    /// Returns the first player whose character object is owned by peerId. A null player list, an
    /// exception or no match gives null.
    /// </summary>
    private static Player FindByCharacterOwner(long peerId)
    {
        Player found = null;
        try
        {
            List<Player> players = Player.GetAllPlayers();
            found = players?.FirstOrDefault(player => CharacterOwner(player) == peerId);
        }
        catch (System.Exception exception)
        {
            ModLog.Verbose($"Looking up the removing player by character owner failed: {exception.Message}");
        }

        if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FindByCharacterOwner: returns {found} - peerId={peerId}");
        return found;
    }

    /// <summary>
    /// Returns null when the player, its ZNetView or its ZDO is missing or the view is invalid. A
    /// null owner never equals a long, so such players never match in FindByCharacterOwner.
    /// </summary>
    private static long? CharacterOwner(Player player)
    {
        ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        long? owner = zdo?.GetOwner();
        if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.CharacterOwner: returns {owner} - player {player}");
        return owner;
    }

    /// <summary>
    /// Follows peer, then its character ZDO, then the stored player id, then the Player. A missing
    /// link or a zero id at any step leaves the result null. It needs both ZNet.instance and
    /// ZDOMan.instance.
    /// </summary>
    private static Player FindByPeer(long peerId)
    {
        Player found = null;
        try
        {
            ZNetPeer peer = ZNet.instance != null && ZDOMan.instance != null ? ZNet.instance.GetPeer(peerId) : null;
            ZDO zdo = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            long playerId = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            found = playerId != 0L ? Player.GetPlayer(playerId) : null;
        }
        catch (System.Exception exception)
        {
            ModLog.Verbose($"RefundRecipient.FindByPeer: {exception.GetType().FullName}: {exception.Message} (peerId={peerId}) - no player found");
        }

        if (RuleLog.IsOn()) ModLog.Verbose($"RefundRecipient.FindByPeer: returns {found} - peerId={peerId}");
        return found;
    }
}
