using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NLog;
using NLog.Targets;

namespace Dalraren.Servantt.UI.Helper
{
    /// <summary>
    /// NLog target that writes each rendered line into a RichTextBox: TargetRichTextBox, or else the
    /// control ControlName of the open window whose type is FormName. Lines are coloured by level
    /// when UseDefaultRowColoringRules, the oldest are dropped past MaxLines, and the box scrolls to
    /// the end when AutoScroll.
    /// </summary>
    [Target("WpfRichTextBox")]
    public class WpfRichTextBoxTarget : TargetWithLayout
    {
        public string ControlName { get; set; }

        public string FormName { get; set; }

        public bool AutoScroll { get; set; }

        public int MaxLines { get; set; }

        public bool UseDefaultRowColoringRules { get; set; }

        public RichTextBox TargetRichTextBox { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
            var text = RenderLogEvent(Layout, logEvent);
            var application = Application.Current;
            if (application == null)
                return;
            application.Dispatcher.BeginInvoke(new Action(() =>
            {
                var box = TargetRichTextBox ?? application.Windows.Cast<Window>().FirstOrDefault(x => x.GetType().Name == FormName)?.FindName(ControlName) as RichTextBox;
                if (box != null)
                    Append(box, text, logEvent.Level);
            }));
        }

        private void Append(RichTextBox box, string text, LogLevel level)
        {
            var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
            if (UseDefaultRowColoringRules)
                paragraph.Foreground = level >= LogLevel.Error ? Brushes.Red : level == LogLevel.Warn ? Brushes.DarkOrange : level == LogLevel.Info ? Brushes.Black : Brushes.Gray;
            box.Document.Blocks.Add(paragraph);
            while (MaxLines > 0 && box.Document.Blocks.Count > MaxLines)
                box.Document.Blocks.Remove(box.Document.Blocks.FirstBlock);
            if (AutoScroll)
                box.ScrollToEnd();
        }
    }
}
