// Stand-in for MaterialDesignThemes' DialogHost (MaterialDesignThemes.Wpf), which no package
// registry serves: a plain content control that shows its content.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
    }
}
