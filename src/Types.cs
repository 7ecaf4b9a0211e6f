/*
 * Option enumerations for the mod's settings; none sets explicit values, so members number from
 * zero in declaration order.
 */
namespace PelveZa
{
    public enum CustomImageSource
    {
        Everyone,
        TrustedPlayersOnly,
        Off
    }

    public enum LockClick
    {
        Disabled,
        MiddleClick,
        Mouse4,
        Mouse5
    }

    public enum DeathChatChannel
    {
        Shout,
        Normal
    }

    public enum ClockAnchor
    {
        /// <summary>
        /// Three positions along the top edge, then three along the bottom.
        /// </summary>
        TopLeft, TopCenter, TopRight,
        BottomLeft, BottomCenter, BottomRight
    }

    public enum SortMode
    {
        Name,
        Type,
        Value,
        Quality,
        Power,
        Weight
    }

    public enum StockDisplayMode
    {
        InSlotNumber,
        LineBelowSlot
    }
}
