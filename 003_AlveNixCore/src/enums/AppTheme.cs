/*
 * Ten selectable themes; default(AppTheme) is Light, the first member.
 */
namespace AlveNix.Core.enums;

public enum AppTheme
{
    Light,
    Dark,
    Ocean,
    Forest,
    Sunset,
    Aurora,
    Graphite,
    Emerald,
    Rose,
    Midnight
}
