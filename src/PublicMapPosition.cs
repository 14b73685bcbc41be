/*
 * As a Harmony postfix on ZNet.UpdatePlayerList, on the server only, it rewrites the listed
 * position of each player who shares their position and is possessing a mob, setting it to their
 * own character's location. Clients mark possession through SetPossessing in their server-synced
 * player data. The local host is read from the current possession's anchor, and remote peers from
 * their character ZDO.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PlayAsMob;

[HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
internal static class PublicMapPosition
{
    /// <summary>
    /// A value of "1" marks an active possession; removing the key clears it.
    /// </summary>
    internal const string PossessingKey = "com.calrarex.playasmob.possessing";

    internal static void SetPossessing(bool active)
    {
        if (!ZNet.instance) return;
        if (active) ZNet.instance.m_serverSyncedPlayerData[PossessingKey] = "1";
        else ZNet.instance.m_serverSyncedPlayerData.Remove(PossessingKey);
    }

    // Extends Valheim's update rather than publishing mob coordinates, matching ordinary map visibility.
    internal static void Postfix(ZNet __instance)
    {
        if (!__instance.IsServer()) return;
        List<ZNet.PlayerInfo> list = __instance.GetPlayerList();
        for (int i = 0; i < list.Count; i++)
        {
            ZNet.PlayerInfo info = list[i];
            // Entries that do not share a position, have no character, or have no possessed body
            // are left as they are.
            if (!info.m_publicPosition || info.m_characterID.IsNone() ||
                !TryGetBodyPosition(__instance, info.m_characterID, out Vector3 position)) continue;
            info.m_position = position;
            list[i] = info;
        }
    }

    /// <summary>
    /// For the local character during a possession it returns the anchor. For a remote character it
    /// needs a ready peer with that character ID and the flag set to "1", and then reads the ZDO's
    /// position. It returns false otherwise.
    /// </summary>
    private static bool TryGetBodyPosition(ZNet net, ZDOID characterId, out Vector3 position)
    {
        position = default;
        Possession possession = PlayAsMobPlugin.Current;
        if (characterId == net.LocalPlayerCharacterID && possession != null)
        {
            position = possession.Anchor;
            return true;
        }
        if (ZDOMan.instance == null) return false;
        foreach (ZNetPeer peer in net.GetPeers())
        {
            if (!peer.IsReady() || peer.m_characterID != characterId ||
                !peer.m_serverSyncedPlayerData.TryGetValue(PossessingKey, out string value) || value != "1") continue;
            ZDO zdo = ZDOMan.instance.GetZDO(characterId);
            // A matching peer whose ZDO is missing ends the search without a position.
            if (zdo == null) return false;
            position = zdo.GetPosition();
            return true;
        }
        return false;
    }
}
