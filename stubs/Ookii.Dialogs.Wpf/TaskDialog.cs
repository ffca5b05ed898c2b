// Stand-in for Ookii.Dialogs.Wpf's TaskDialog, which no registry serves here. A WPF window with the
// title, the main instruction, the content and one button per TaskDialogButton; ShowDialog returns
// the button chosen, or null when the window is closed otherwise.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Ookii.Dialogs.Wpf
{
    public class TaskDialogButton
    {
        public TaskDialogButton(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class TaskDialog : IDisposable
    {
        public string WindowTitle { get; set; }

        public string MainInstruction { get; set; }

        public string Content { get; set; }

        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();

        public TaskDialogButton ShowDialog(Window owner)
        {
            TaskDialogButton chosen = null;
            var window = new Window
            {
                Title = WindowTitle,
                Owner = owner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var button in Buttons)
            {
                var control = new Button { Content = button.Text, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0) };
                control.Click += (s, e) =>
                {
                    chosen = button;
                    window.Close();
                };
                row.Children.Add(control);
            }
            window.Content = new StackPanel
            {
                Margin = new Thickness(12),
                MaxWidth = 400,
                Children =
                {
                    new TextBlock { Text = MainInstruction, FontWeight = FontWeights.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = Content, Margin = new Thickness(0, 8, 0, 12), TextWrapping = TextWrapping.Wrap },
                    row,
                },
            };
            window.ShowDialog();
            return chosen;
        }

        /// <summary>
        /// Nothing to release here, as each ShowDialog call builds its own window and closes it
        /// before returning, whereas the real class frees native dialog resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
