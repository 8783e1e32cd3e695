/*
 * Draws vector icon geometry authored on a 24×24 grid, scaled to whatever box layout gives the
 * element. Data is stroked with round caps and joins at StrokeThickness or, when Filled is true,
 * filled solid; FillData, when set, is filled on top of it. Foreground is shared with TextElement
 * and inherits, so an icon takes the text colour of its container unless set directly. Every
 * property is registered with AffectsRender, so changing any of them runs OnRender again.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Perfect_World_Launcher.UI
{
    /// <summary>Draws a small vector glyph that scales fluidly at any DPI instead of a
    /// blurry raster image. Geometry is defined in a 24-unit viewbox.</summary>
    public class GlyphIcon : FrameworkElement
    {
        /// <summary>
        /// Main glyph shape in 24-unit coordinates; when null this layer is skipped.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(Geometry), typeof(GlyphIcon),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>Solid fill geometry drawn on top of the stroke (tiny highlight dots).</summary>
        public static readonly DependencyProperty FillDataProperty =
            DependencyProperty.Register("FillData", typeof(Geometry), typeof(GlyphIcon),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Reuses TextElement.Foreground with Inherits, so a Foreground set on an ancestor flows
        /// down; the default is white.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty =
            TextElement.ForegroundProperty.AddOwner(typeof(GlyphIcon),
                new FrameworkPropertyMetadata(Brushes.White,
                    FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Thickness is in grid units and is scaled with the geometry: 1.8 on a 48 px icon draws
        /// about 3.6 px wide.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(GlyphIcon),
                new FrameworkPropertyMetadata(1.8, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>When true the Data geometry is filled solid instead of stroked.</summary>
        public static readonly DependencyProperty FilledProperty =
            DependencyProperty.Register("Filled", typeof(bool), typeof(GlyphIcon),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public Geometry Data
        {
            get { return (Geometry)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public Geometry FillData
        {
            get { return (Geometry)GetValue(FillDataProperty); }
            set { SetValue(FillDataProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public bool Filled
        {
            get { return (bool)GetValue(FilledProperty); }
            set { SetValue(FilledProperty, value); }
        }

        /// <summary>
        /// Desired size is fixed at 18×18; an explicit Width or Height on the element overrides it,
        /// and OnRender scales to the resulting ActualWidth and ActualHeight.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(18, 18);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Nothing is drawn before layout or at zero size, which also avoids pushing a zero
            // scale.
            if (w <= 0 || h <= 0) return;

            // Maps the 24-unit grid onto the real box: at 18×18 the factor is 0.75 on both axes,
            // so a point at (12,12) lands at (9,9); a non-square box stretches the glyph.
            dc.PushTransform(new ScaleTransform(w / 24.0, h / 24.0));

            // Foreground can be set to null explicitly; white is used in that case.
            Brush fg = Foreground ?? Brushes.White;
            if (Data != null)
            {
                if (Filled)
                {
                    dc.DrawGeometry(fg, null, Data);
                }
                else
                {
                    // A new pen is built on each render so it always reflects the current
                    // Foreground and StrokeThickness.
                    var pen = new Pen(fg, StrokeThickness)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round
                    };
                    dc.DrawGeometry(null, pen, Data);
                }
            }

            // Decorative fill layered on top of the stroke; null on glyphs that carry no dots.
            if (FillData != null)
                dc.DrawGeometry(fg, null, FillData);

            // Removes the scale pushed above; both drawn layers lie inside it.
            dc.Pop();
        }
    }
}
