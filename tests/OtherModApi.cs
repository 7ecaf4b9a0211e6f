// Test helper: the public API another inventory plug-in exposes for the cells it reserves, as the plug-in finds it by name.
namespace EquipmentAndQuickSlots
{
    public static class API
    {
        public static (int x, int y)? Reserved;

        public static bool IsSlotCell(int x, int y, out string slot)
        {
            slot = Reserved == (x, y) ? "utility" : null;
            return slot != null;
        }
    }
}
