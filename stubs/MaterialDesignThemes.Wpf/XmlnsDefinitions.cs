// Stand-in for MaterialDesignThemes.Wpf: maps the Material Design in XAML namespace URI that the app's
// XAML declares (xmlns:materialDesign) onto this assembly's types.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]
