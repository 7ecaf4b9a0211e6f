/*
 * Stores a ship's image URL, image author and name as ZDO strings. Get returns an empty string
 * when the view is invalid or the key is unset. Set clamps the value, claims ownership if nobody
 * is steering, and writes directly when this client owns the ship; otherwise it sends
 * SetStringRpc. That RPC lands only where RegisterRpc was called, and only the owner writes it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    /// <summary>
    /// The strings a ship carries in its ZDO, and how they are written when this client
    /// does not own the ship.
    /// </summary>
    internal static class ShipData
    {
        public const string ImageUrlKey = "GORKO_Lives";
        public const string ImageByKey = "TorviRex_ImageBy";
        public const string ShipNameKey = "TorviRex_ShipName";
        public const string SetStringRpc = "TorviRex_SetString";
        /// <summary>
        /// Clamp applies NameCharLimit to ShipNameKey and UrlCharLimit to every other key.
        /// </summary>
        public const int UrlCharLimit = 500;
        public const int NameCharLimit = 40;

        /// <summary>
        /// If this is null, SomeoneIsSteering reports nobody steering.
        /// </summary>
        private static readonly MethodInfo ShipHaveControllingPlayer =
            AccessTools.Method(typeof(Ship), "HaveControllingPlayer");

        public static string Get(ZNetView nview, string key)
        {
            if (nview == null || !nview.IsValid())
                return "";
            return nview.GetZDO().GetString(key, "") ?? "";
        }

        public static void RegisterRpc(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
                return;
            // Each client registers the handler, but only the owner writes. The value is clamped
            // again here, so the limit holds however it was sent.
            nview.Register<string, string>(SetStringRpc, (sender, key, value) =>
            {
                if (!nview.IsValid() || !nview.IsOwner())
                    return;
                // Only our own keys can be written through this RPC.
                if (key != ImageUrlKey && key != ImageByKey && key != ShipNameKey)
                    return;
                nview.GetZDO().Set(key, Clamp(value, key == ShipNameKey ? NameCharLimit : UrlCharLimit));
            });
        }

        /// <summary>
        /// Writes the value directly when this client owns the ship (claiming it first if
        /// nobody is steering), and otherwise asks the owner to write it.
        /// </summary>
        public static void Set(ZNetView nview, Ship ship, string key, string value)
        {
            if (nview == null || !nview.IsValid())
                return;
            value = Clamp(value, key == ShipNameKey ? NameCharLimit : UrlCharLimit);

            // Ownership is not taken while someone steers, so the helmsman keeps control and the
            // owner is asked through the RPC instead.
            if (!nview.IsOwner() && !SomeoneIsSteering(ship))
                nview.ClaimOwnership();

            if (nview.IsOwner())
            {
                nview.GetZDO().Set(key, value);
                return;
            }
            nview.InvokeRPC(SetStringRpc, key, value);
        }

        private static bool SomeoneIsSteering(Ship ship)
        {
            if (ship == null || ShipHaveControllingPlayer == null)
                return false;
            try
            {
                return (bool)ShipHaveControllingPlayer.Invoke(ship, null);
            }
            catch
            {
                // If the reflected call fails, the code assumes someone is steering, so ownership
                // is not taken.
                return true;
            }
        }

        private static string Clamp(string s, int max)
        {
            if (s == null)
                return "";
            s = s.Trim();
            // A 45-character name is trimmed first and then cut to 40 characters.
            if (s.Length <= max)
                return s;
            return s.Substring(0, max);
        }

        public static bool ModifierHeld()
        {
            KeyCode key = TorviRexPlugin.ShipEditModifier.Value;
            // KeyCode.None means no modifier is needed, so this is always true.
            return key == KeyCode.None || ZInput.GetKey(key, false);
        }

        public static string KeyLabel()
        {
            KeyCode key = TorviRexPlugin.ShipEditModifier.Value;
            // For example, LeftShift gives "LeftShift+" as a prefix for prompt text.
            if (key != KeyCode.None)
                return key + "+";
            return "";
        }
    }
}
