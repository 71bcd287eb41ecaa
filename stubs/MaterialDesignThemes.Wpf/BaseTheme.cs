// Stand-in for MaterialDesignThemes.Wpf's BaseTheme: the light or dark base palette.
namespace MaterialDesignThemes.Wpf;

public enum BaseTheme
{
    Inherit,
    Light,
    Dark,
}
