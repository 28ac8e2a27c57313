using System;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// Who a content refund goes to: the player who caused the removal. When no player
    /// can be found the recipient is null, and the cause says why.
    /// </summary>
    internal static class RefundRecipient
    {
        /// <summary>
        /// The player who dealt the hit that destroyed a piece. A null hit, or a hit
        /// without a player attacker, gives no recipient.
        /// </summary>
        public static Player FromHit(HitData hit, out string cause)
        {
            cause = null;
            // Without hit data the removal is assumed not to come from a player.
            if (hit == null)
            {
                cause = "destroyed without an attacker (collapse, decay or another mod)";
                return null;
            }
            Character attacker = hit.GetAttacker();
            // A creature's hit gives no recipient; only a Player attacker receives the refund.
            Player who = attacker as Player;
            if (who != null)
            {
                cause = "destroyed by " + who.GetPlayerName();
                return who;
            }
            cause = attacker != null ? "destroyed by " + attacker.name : "destroyed by damage without an attacker";
            return null;
        }

        /// <summary>
        /// The player behind an RPC's sender peer id; zero or an unknown id gives no
        /// recipient.
        /// </summary>
        public static Player FromRpcSender(long sender, out string cause)
        {
            // The default cause stays when no player is found, so the caller always has a reason
            // to log.
            cause = "removed by an unidentified player";
            if (sender == 0)
                return null;

            // This machine's own peer id is the local player.
            Player player = null;
            // The local player is checked first, since that machine's own peer id may not appear
            // among remote peers.
            if (IsThisMachine(sender))
                player = Player.m_localPlayer;

            // A player whose character is owned by the sender.
            if (player == null)
                player = FindByCharacterOwner(sender);

            // Last resort via the peer's character ZDO and its stored player id; a player id of
            // zero means none was stored.
            if (player == null)
                player = FindByPeer(sender);
            if (player != null)
                cause = "removed by " + player.GetPlayerName();
            return player;
        }

        private static bool IsThisMachine(long peerId)
        {
            // Any failure while reading this machine's id is treated as not this machine.
            try { return peerId == ZNet.GetUID(); }
            catch { return false; }
        }

        /// <summary>
        /// The player whose character ZDO is owned by the given peer id.
        /// </summary>
        private static Player FindByCharacterOwner(long peerId)
        {
            try
            {
                List<Player> all = Player.GetAllPlayers();
                if (all == null)
                    return null;
                for (int i = 0; i < all.Count; i++)
                {
                    Player candidate = all[i];
                    if (candidate == null)
                        continue;
                    ZNetView view = candidate.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                        continue;
                    ZDO zdo = view.GetZDO();
                    if (zdo != null && zdo.GetOwner() == peerId)
                        return candidate;
                }
            }
            catch (Exception e)
            {
                ModLog.Verbose("Looking up the removing player by character owner failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// The player found through the peer's character ZDO and its player id.
        /// </summary>
        private static Player FindByPeer(long peerId)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || ZDOMan.instance == null)
                    return null;
                // Only known peers resolve; an unknown id gives null.
                ZNetPeer peer = net.GetPeer(peerId);
                if (peer == null)
                    return null;
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character == null)
                    return null;
                long playerId = character.GetLong(ZDOVars.s_playerID, 0L);
                return playerId != 0 ? Player.GetPlayer(playerId) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
