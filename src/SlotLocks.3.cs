using System.Collections.Generic;
using UnityEngine;

namespace PelveZa
{
    /// <summary>
    /// Locked inventory slots. A lock is stored in the player character's custom data under
    /// DataKey as "x,y;x,y" and skipped by the deposit.
    /// </summary>
    internal static class SlotLocks
    {
        private const string DataKey = "PelveZa.LockedSlots";

        private static Player _cachedPlayer;
        private static HashSet<long> _cached = new HashSet<long>();

        public static long Key(Vector2i pos) { return ((long)pos.x << 32) | (uint)pos.y; }

        public static HashSet<long> GetLocks(Player player)
        {
            if (player == null) return new HashSet<long>();
            if (player != _cachedPlayer)
            {
                _cachedPlayer = player;
                _cached = Load(player);
            }
            return _cached;
        }

        public static bool IsLocked(Player player, Vector2i pos) { return GetLocks(player).Contains(Key(pos)); }

        public static void Toggle(Player player, Vector2i pos)
        {
            HashSet<long> locks = GetLocks(player);
            long key = Key(pos);
            if (!locks.Remove(key)) locks.Add(key);
            Save(player, locks);
        }

        private static HashSet<long> Load(Player player)
        {
            HashSet<long> set = new HashSet<long>();
            string raw;
            if (player.m_customData == null || !player.m_customData.TryGetValue(DataKey, out raw) || string.IsNullOrEmpty(raw))
                return set;
            foreach (string token in raw.Split(';'))
            {
                string[] parts = token.Split(',');
                int x, y;
                if (parts.Length == 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y))
                    set.Add(Key(new Vector2i(x, y)));
            }
            return set;
        }

        private static void Save(Player player, HashSet<long> locks)
        {
            if (player.m_customData == null) return;
            List<string> tokens = new List<string>();
            foreach (long k in locks)
            {
                int x = (int)(k >> 32);
                int y = (int)(k & 0xFFFFFFFFL);
                tokens.Add(x + "," + y);
            }
            if (tokens.Count == 0) player.m_customData.Remove(DataKey);
            else player.m_customData[DataKey] = string.Join(";", tokens.ToArray());
        }
    }
}
