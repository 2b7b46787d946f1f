using System.Windows;

namespace RaceOverlay.App;

/// <summary>The brand's artwork (Brand.xaml), loaded where it is drawn: the splash reads Brand.Lockup.</summary>
internal partial class Brand : ResourceDictionary
{
    public Brand() => InitializeComponent();
}
