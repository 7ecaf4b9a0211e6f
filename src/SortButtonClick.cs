/*
 * Turns clicks on a sort button into actions. A right-click moves to the next sort mode and
 * relabels both buttons; a left-click sorts either the local player's inventory or the open chest,
 * depending on ForPlayer. Any exception is caught and logged once under a fixed key, so a failed
 * sort never leaves the UI event.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PelveZa
{
    internal class SortButtonClick : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// SortButtons.Create sets this when it builds the button.
        /// </summary>
        public bool ForPlayer;

        public void OnPointerClick(PointerEventData e)
        {
            try
            {
                if (e.button == PointerEventData.InputButton.Right)
                {
                    var modes = (SortMode[])Enum.GetValues(typeof(SortMode));
                    // Steps through the enum by integer value and wraps to 0 after the last one;
                    // with six modes, value 5 becomes 0.
                    TorviRexPlugin.SortModeSetting.Value = (SortMode)(((int)TorviRexPlugin.SortModeSetting.Value + 1) % modes.Length);
                    SortButtons.RefreshLabels();
                    return;
                }
                if (e.button != PointerEventData.InputButton.Left)
                {
                    return;
                }

                Inventory inv = null;
                if (ForPlayer)
                {
                    if (Player.m_localPlayer != null)
                    {
                        inv = Player.m_localPlayer.GetInventory();
                    }
                }
                else
                {
                    var container = SortButtons.OpenContainer();
                    if (container != null)
                    {
                        // The chest's ownership is claimed before its inventory is read and
                        // rearranged.
                        ContainerSource.ClaimOwnership(container);
                        inv = container.GetInventory();
                    }
                }

                // inv can still be null when there is no player or no open chest, and Sort returns
                // at once on null.
                InventorySorter.Sort(inv, ForPlayer);
            }
            catch (Exception ex)
            {
                TorviRexPlugin.LogOnce("sortclick", "Sorting failed: " + ex);
            }
        }
    }
}
