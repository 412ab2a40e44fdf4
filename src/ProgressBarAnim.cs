using System;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace CustomBootstrapperApplication
{
    public static class ProgressBarAnim
    {
        // Moves the bar to the new value with a short animation instead of a jump.
        public static void SetSmoothValue(RangeBase bar, double value)
        {
            var animation = new DoubleAnimation(value, TimeSpan.FromMilliseconds(250));
            bar.BeginAnimation(RangeBase.ValueProperty, animation);
        }
    }
}
