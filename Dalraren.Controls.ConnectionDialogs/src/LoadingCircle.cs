/*
 * Builds a dashed steel-blue ring as the control's content and spins it by animating a rotate
 * transform from 0 to 360 degrees each second, repeating forever.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Dalraren.Controls
{
    /// <summary>
    /// A busy spinner: a ring with a gap that turns while the control is visible.
    /// </summary>
    public class LoadingCircle : UserControl
    {
        public LoadingCircle()
        {
            var rotation = new RotateTransform();
            // The centre origin (0.5, 0.5) makes the ring turn about its middle rather than its
            // corner.
            Content = new Ellipse
            {
                Stroke = Brushes.SteelBlue,
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = rotation
            };
            rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
