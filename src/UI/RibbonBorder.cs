using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Perfect_World_Launcher.UI
{
    /// <summary>A border whose left and right ends are cut into a
    /// pointed notch by a clip geometry.
    /// The notch is one knob: <c>Notch</c> (device-independent pixels cut off each end).</summary>
    public class RibbonBorder : Border
    {
        public static readonly DependencyProperty NotchProperty =
            DependencyProperty.Register("Notch", typeof(double), typeof(RibbonBorder),
                new FrameworkPropertyMetadata(16.0));

        public double Notch
        {
            get { return (double)GetValue(NotchProperty); }
            set { SetValue(NotchProperty, value); }
        }

        /// <summary>
        /// The clip uses absolute coordinates, so it is rebuilt on every size change. Notch has no
        /// change callback, so a new value only appears after the next resize.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            double w = ActualWidth, h = ActualHeight;
            double n = Notch;
            if (w <= 0 || h <= 0) return;

            var geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(0, 0), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(w, 0), false, false);
                // Each end's midpoint is pulled inward by n. For w = 200, h = 40, n = 16: (0,0)
                // (200,0) (184,20) (200,40) (0,40) (16,20).
                ctx.LineTo(new Point(w - n, h / 2.0), false, false);
                ctx.LineTo(new Point(w, h), false, false);
                ctx.LineTo(new Point(0, h), false, false);
                ctx.LineTo(new Point(n, h / 2.0), false, false);
            }
            // A frozen geometry is immutable and cheaper for WPF to keep as the clip.
            geo.Freeze();
            Clip = geo;
        }
    }
}
