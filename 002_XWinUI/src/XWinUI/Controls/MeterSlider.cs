/*
 * A templated WinUI control that shows a meter with a level and a limit, and can reveal a template
 * element named PART_OverClip only to the right of the limit's position. Changes to Minimum,
 * Maximum or LimitValue, size changes, template application and ShowOverLimit toggles all lead
 * into UpdateOverClip. UpdateOverClip turns the limit's place within the range into a rectangular
 * clip sized from the element's actual width and height. ShowOverLimit controls the element's
 * visibility, and the clip is only recomputed while it is true and the template part has been
 * found. Level and the brush properties have no change callbacks here.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace XWinUI.Controls
{
    [TemplatePart(Name = PartOverClip, Type = typeof(FrameworkElement))]
    public sealed class MeterSlider : Control
    {
        private const string PartOverClip = "PART_OverClip";

        /// <summary>
        /// Null until OnApplyTemplate finds the part. Every method that uses it checks for null
        /// first, so a template without the part simply disables the over-limit display.
        /// </summary>
        private FrameworkElement _overClip;

        #region DependencyProperties

        /// <summary>
        /// Minimum, Maximum and LimitValue share OnRangeChanged, so changing any of them re-clips
        /// the over-limit element.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(
                nameof(Minimum),
                typeof(double),
                typeof(MeterSlider),
                new PropertyMetadata(0.0, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(
                nameof(Maximum),
                typeof(double),
                typeof(MeterSlider),
                new PropertyMetadata(100.0, OnRangeChanged));

        /// <summary>
        /// Has no callback, so changing Level never recomputes the clip; the clip depends only on
        /// the range and the limit.
        /// </summary>
        public static readonly DependencyProperty LevelProperty =
            DependencyProperty.Register(
                nameof(Level),
                typeof(double),
                typeof(MeterSlider),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty LimitValueProperty =
            DependencyProperty.Register(
                nameof(LimitValue),
                typeof(double),
                typeof(MeterSlider),
                new PropertyMetadata(0.0, OnRangeChanged));

        public static readonly DependencyProperty TrackBrushProperty =
            DependencyProperty.Register(
                nameof(TrackBrush),
                typeof(Brush),
                typeof(MeterSlider),
                new PropertyMetadata(null));

        public static readonly DependencyProperty LevelBrushProperty =
            DependencyProperty.Register(
                nameof(LevelBrush),
                typeof(Brush),
                typeof(MeterSlider),
                new PropertyMetadata(null));

        public static readonly DependencyProperty OverLimitBrushProperty =
            DependencyProperty.Register(
                nameof(OverLimitBrush),
                typeof(Brush),
                typeof(MeterSlider),
                new PropertyMetadata(null));

        public static readonly DependencyProperty LimitFillBrushProperty =
            DependencyProperty.Register(
                nameof(LimitFillBrush),
                typeof(Brush),
                typeof(MeterSlider),
                new PropertyMetadata(null));

        public static readonly DependencyProperty ThumbBrushProperty =
            DependencyProperty.Register(
                nameof(ThumbBrush),
                typeof(Brush),
                typeof(MeterSlider),
                new PropertyMetadata(null));

        /// <summary>
        /// Defaults to false, so the over-limit element stays collapsed until this is set.
        /// </summary>
        public static readonly DependencyProperty ShowOverLimitProperty =
            DependencyProperty.Register(
                nameof(ShowOverLimit),
                typeof(bool),
                typeof(MeterSlider),
                new PropertyMetadata(false, OnShowOverLimitChanged));

        #endregion

        #region Properties

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Level
        {
            get => (double)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        public double LimitValue
        {
            get => (double)GetValue(LimitValueProperty);
            set => SetValue(LimitValueProperty, value);
        }

        public Brush TrackBrush
        {
            get => (Brush)GetValue(TrackBrushProperty);
            set => SetValue(TrackBrushProperty, value);
        }

        public Brush LevelBrush
        {
            get => (Brush)GetValue(LevelBrushProperty);
            set => SetValue(LevelBrushProperty, value);
        }

        public Brush OverLimitBrush
        {
            get => (Brush)GetValue(OverLimitBrushProperty);
            set => SetValue(OverLimitBrushProperty, value);
        }

        public Brush LimitFillBrush
        {
            get => (Brush)GetValue(LimitFillBrushProperty);
            set => SetValue(LimitFillBrushProperty, value);
        }

        public Brush ThumbBrush
        {
            get => (Brush)GetValue(ThumbBrushProperty);
            set => SetValue(ThumbBrushProperty, value);
        }

        public bool ShowOverLimit
        {
            get => (bool)GetValue(ShowOverLimitProperty);
            set => SetValue(ShowOverLimitProperty, value);
        }

        #endregion

        public MeterSlider()
        {
            DefaultStyleKey = typeof(MeterSlider);
            // Re-clipping on resize keeps the limit position proportional to the new width.
            SizeChanged += (_, _) => UpdateOverClip();
        }

        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The as cast leaves _overClip null if the part is missing or is not a
            // FrameworkElement.
            _overClip = GetTemplateChild(PartOverClip) as FrameworkElement;
            // Applies the current ShowOverLimit to the newly found part, since the property
            // callback may have run before the template existed and then returned early.
            ApplyOverLimitVisibility();
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((MeterSlider)d).UpdateOverClip();

        private static void OnShowOverLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((MeterSlider)d).ApplyOverLimitVisibility();

        private void ApplyOverLimitVisibility()
        {
            if (_overClip == null)
            {
                return;
            }

            _overClip.Visibility = ShowOverLimit ? Visibility.Visible : Visibility.Collapsed;
            if (ShowOverLimit)
            {
                UpdateOverClip();
            }
        }

        private void UpdateOverClip()
        {
            if (_overClip == null)
            {
                return;
            }

            // While hidden, any earlier clip is left in place; ApplyOverLimitVisibility recomputes
            // it when ShowOverLimit becomes true.
            if (!ShowOverLimit)
            {
                return;
            }

            var width = _overClip.ActualWidth;
            var height = _overClip.ActualHeight;

            // Before the first layout the actual size is zero, so the clip is cleared here; the
            // SizeChanged handler runs this method again once a size is known.
            if (width <= 0 || height <= 0)
            {
                _overClip.Clip = null;
                return;
            }

            // For example, Minimum 0, Maximum 100, LimitValue 75 and width 200 give a ratio of
            // 0.75 and a limitX of 150. A limit below Minimum clamps to 0 and one above Maximum
            // clamps to 1. If Maximum is not greater than Minimum, the ratio is 0.
            var range = Maximum - Minimum;
            var limitRatio = range > 0 ? Math.Clamp((LimitValue - Minimum) / range, 0.0, 1.0) : 0.0;
            var limitX = limitRatio * width;

            // Only the strip from limitX to the right edge stays visible, which is Rect(150, 0,
            // 50, height) in the example above. A limit at Maximum gives a zero-width clip that
            // hides the whole element, and a ratio of 0 shows all of it.
            _overClip.Clip = new RectangleGeometry
            {
                Rect = new Rect(limitX, 0, Math.Max(0, width - limitX), height),
            };
        }
    }
}
