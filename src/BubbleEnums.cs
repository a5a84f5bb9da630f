namespace CalbeRen.App;

/// <summary>
/// Actions offered for selected text.
/// </summary>
internal enum BubbleAction
{
    Fix,
    Improve,
    Translate
}

/// <summary>
/// Where a field badge is placed.
/// </summary>
internal enum FieldBadgeAnchor
{
    FieldCorner,
    WindowCorner,
    WindowCenterRight
}

internal enum SelectionTrigger
{
    Mouse,
    Keyboard,
    Summon
}

/// <summary>
/// Ordered from least to most allowed access.
/// </summary>
internal enum WritingSurfaceAccess
{
    Blocked,
    SelectionOnly,
    BadgeAllowed
}
