/*
 * Posts one random configured line to chat when the local player dies, running before the game's
 * death handler. Deaths of other players are ignored, and repeat calls within three seconds are
 * dropped. "{name}" in the chosen line is replaced by the player's name.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    /// <summary>
    /// Local player's death shouts a line of chat on the chosen channel
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_Patch
    {
        /// <summary>
        /// Any call within this many unscaled seconds of the last send is dropped.
        /// </summary>
        private const float DupeWindowSeconds = 3f;
        private static float _lastSent = -999f;

        private static void Prefix(Player __instance)
        {
            try
            {
                if (!TorviRexPlugin.ModEnabled.Value || !TorviRexPlugin.DeathMessageEnabled.Value) return;
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (Chat.instance == null) return;
                // OnDeath can fire more than once.
                if (Time.unscaledTime - _lastSent < DupeWindowSeconds) return;

                // The timestamp is set before picking, so even a blank pick uses up the window.
                _lastSent = Time.unscaledTime;

                string message = Pick(TorviRexPlugin.DeathMessages.Value);
                if (string.IsNullOrEmpty(message)) return;

                message = message.Replace("{name}", __instance.GetPlayerName());

                // Normal chat is heard by everyone within chat range, not the whole server.
                Talker.Type type = TorviRexPlugin.DeathMessageChannel.Value == DeathChatChannel.Normal
                    ? Talker.Type.Normal : Talker.Type.Shout;

                Chat.instance.SendText(type, message);
            }
            catch (Exception ex)
            {
                TorviRexPlugin.LogOnce("deathmsg", "Death message failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Splits on '|' and returns one trimmed choice (drops blanks).
        /// </summary>
        private static string Pick(string raw)
        {
            if (string.IsNullOrEmpty(raw)) { return null; }

            string[] parts = raw.Split('|');
            // Draws at random, with replacement, up to as many times as there are parts. For
            // example, "a | b |" gives three parts, and each draw has a two-in-three chance of a
            // non-blank line; if every draw is blank, the result is null.
            int left = parts.Length;
            // Try a few times so a trailing blank from "a | b |" still yields something.
            while (left-- > 0)
            {
                string line = parts[UnityEngine.Random.Range(0, parts.Length)].Trim();
                if (line.Length > 0) { return line; }
            }
            return null;
        }
    }
}
