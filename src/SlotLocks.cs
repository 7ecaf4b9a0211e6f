/*
 * Tracks locked inventory positions per character, packing each position into one long key. The
 * set is parsed from the player's customData once per player and cached. Toggle edits that cached
 * set in place and writes it straight back.
 */
using System;
using System.Collections.Generic;

namespace PelveZa
{
    // Per-character locked player-inventory slots. Stored on the Player's customData
    // so it travels with that character's save.
    internal static class SlotLocks
    {
        private const string DataKey = "PelveZa.LockedSlots";
        private static HashSet<long> _cached = new HashSet<long>();
        private static Player _cachedPlayer;

        public static long Key(Vector2i pos)
        {
            // x fills the high 32 bits and y the low 32, with the uint cast stopping a negative y
            // from sign-extending over x; (2, 3) becomes 0x0000000200000003.
            return ((long)pos.x << 32) | (uint)pos.y;
        }

        public static HashSet<long> GetLocks(Player player)
        {
            if (player == null)
            {
                return new HashSet<long>();
            }

            // Switching characters reloads from the new player's data; the same player reuses the
            // cache.
            if (player != _cachedPlayer)
            {
                _cachedPlayer = player;
                _cached = Load(player);
            }

            return _cached;
        }

        public static bool IsLocked(Player player, Vector2i pos)
        {
            return GetLocks(player).Contains(Key(pos));
        }

        public static void Toggle(Player player, Vector2i pos)
        {
            HashSet<long> locks = GetLocks(player);
            long key = Key(pos);
            if (!locks.Remove(key))
            {
                locks.Add(key);
            }

            Save(player, locks);
        }

        private static HashSet<long> Load(Player player)
        {
            HashSet<long> set = new HashSet<long>();
            if (player.m_customData == null || !player.m_customData.TryGetValue(DataKey, out string raw) || string.IsNullOrEmpty(raw))
            {
                return set;
            }

            string[] parts = raw.Split(';');
            foreach (string part in parts)
            {
                string[] xy = part.Split(',');
                // Stored as "x,y" pairs joined by ';'; entries that do not parse to exactly two
                // integers are skipped.
                if (xy.Length == 2 && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y))
                {
                    set.Add(Key(new Vector2i(x, y)));
                }
            }

            return set;
        }

        private static void Save(Player player, HashSet<long> locks)
        {
            if (player.m_customData == null)
            {
                return;
            }

            List<string> parts = new List<string>();
            foreach (long key in locks)
            {
                int x = (int)(key >> 32);
                // Reverses Key: the shift recovers x, and masking then casting to int restores y,
                // negatives included.
                int y = (int)(key & 0xFFFFFFFFL);
                parts.Add(x + "," + y);
            }

            if (parts.Count == 0)
            {
                // An empty set drops the entry rather than storing an empty string.
                player.m_customData.Remove(DataKey);
            }
            else
            {
                player.m_customData[DataKey] = string.Join(";", parts.ToArray());
            }
        }
    }
}
