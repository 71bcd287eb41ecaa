/*
 * Applies an AppTheme and reports which theme is currently set.
 */
using AlveNix.Core.enums;

namespace AlveNix.Core.Interfaces;

public interface IThemeService
{
    void ApplyTheme(AppTheme theme);

    AppTheme GetCurrentTheme();
}
