// Stand-in for the Xceed WPF Toolkit's BusyIndicator, which no registry serves here. It shows its
// content and, while IsBusy, covers it with a "Please wait..." layer that takes the clicks.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : Grid
    {
        private readonly Border cover = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)),
            Visibility = Visibility.Collapsed,
            Child = new TextBlock { Text = "Please wait...", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        public BusyIndicator()
        {
            SetZIndex(cover, 1);
            Children.Add(cover);
        }

        public bool IsBusy
        {
            get => cover.Visibility == Visibility.Visible;
            set => cover.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
