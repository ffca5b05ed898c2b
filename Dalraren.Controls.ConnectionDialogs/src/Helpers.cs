using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dalraren.Controls
{
    public static class Helpers
    {
        /// <summary>
        /// Walks up the visual tree and returns null when no Window is an ancestor.
        /// </summary>
        public static Window FindParentWindow(this DependencyObject child)
        {
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            if (parent is Window w)
                return w;
            return FindParentWindow(parent);
        }

        /// <summary>
        /// Puts the caret in the text part of an editable combo box, once its template is applied.
        /// </summary>
        public static void SetFocusOnEditableCombobox(ComboBox comboBox)
        {
            comboBox.ApplyTemplate();
            var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
            (textBox ?? (UIElement)comboBox).Focus();
        }
    }
}
