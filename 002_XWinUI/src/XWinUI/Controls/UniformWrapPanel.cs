/*
 * Lays out its children in a grid of equal-width columns, picking the column count from the width
 * it is given and the minimum item width. MeasureOverride resolves the column count, measures each
 * child at the cell width with unlimited height, and stores the count in _columns. ArrangeOverride
 * reuses that count, splits the final width evenly, and gives every cell in a row the height of
 * that row's tallest child. Changing any of the three layout properties forces a new measure pass.
 */
using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace XWinUI.Controls;

/// <summary>
/// 自适应列宽的流式 Panel：根据可用宽度自动计算列数，让所有子元素同宽填满行。
/// 在宽窗口下自动多列铺开，在窄窗口下自动减列，不会出现"宽度被压缩"的问题。
/// 不依赖 ItemsSource，直接写子元素即可。
/// </summary>
public sealed class UniformWrapPanel : Microsoft.UI.Xaml.Controls.Panel
{
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(UniformWrapPanel),
            new PropertyMetadata(200d, OnLayoutPropertyChanged));

    public static readonly DependencyProperty ColumnSpacingProperty =
        DependencyProperty.Register(nameof(ColumnSpacing), typeof(double), typeof(UniformWrapPanel),
            new PropertyMetadata(0d, OnLayoutPropertyChanged));

    public static readonly DependencyProperty RowSpacingProperty =
        DependencyProperty.Register(nameof(RowSpacing), typeof(double), typeof(UniformWrapPanel),
            new PropertyMetadata(0d, OnLayoutPropertyChanged));

    /// <summary>单个元素的最小建议宽度（像素），用于按可用宽度自动计算列数。</summary>
    public double MinItemWidth
    {
        get => (double)GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double ColumnSpacing
    {
        get => (double)GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    public double RowSpacing
    {
        get => (double)GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    /// <summary>
    /// Invalidating measure makes MeasureOverride recompute _columns, and the arrange pass that
    /// follows uses the new count.
    /// </summary>
    private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((UniformWrapPanel)d).InvalidateMeasure();

    /// <summary>
    /// Takes as many columns as fit at MinItemWidth with spacing between them. For example, width
    /// 650, spacing 10 and minimum 200 give (650 + 10) / (200 + 10) = 3.14, which truncates to 3.
    /// </summary>
    private int ResolveColumns(double availableWidth, int childCount)
    {
        // Without a usable width there is one column per child, so every child goes in a single
        // row.
        if (availableWidth <= 0 || double.IsInfinity(availableWidth) || double.IsNaN(availableWidth))
            return childCount;

        // 列数 = floor((可用宽度 + 列间距) / (最小宽度 + 列间距))，
        // 保证至少 1 列，且不超过子元素数量（避免空列被强行撑开）
        return Math.Clamp((int)((availableWidth + ColumnSpacing) / (MinItemWidth + ColumnSpacing)), 1, childCount);
    }

    /// <summary>
    /// Spacing is subtracted only between columns. For example, 650 wide, 3 columns and spacing 10
    /// give (650 - 20) / 3 = 210 per cell.
    /// </summary>
    private static double CellWidth(double totalWidth, int columns, double columnSpacing) =>
        (totalWidth - (columns - 1) * columnSpacing) / columns;

    protected override Size MeasureOverride(Size availableSize)
    {
        var count = Children.Count;
        // Returning here also keeps childCount at 1 or more, so the upper bound passed to
        // Math.Clamp in ResolveColumns is never below its lower bound of 1.
        if (count == 0)
            return new Size(0, 0);

        var hasWidth = !double.IsInfinity(availableSize.Width) && availableSize.Width > 0;
        _columns = ResolveColumns(availableSize.Width, count);
        // When the width is unconstrained, each cell is exactly MinItemWidth wide.
        var cell = hasWidth ? CellWidth(availableSize.Width, _columns, ColumnSpacing) : MinItemWidth;

        // Rounds up so a partly filled last row is counted; 7 children in 3 columns make 3 rows.
        var rows = (count + _columns - 1) / _columns;
        double totalHeight = 0;
        for (var row = 0; row < rows; row++)
        {
            double rowHeight = 0;
            for (var col = 0; col < _columns; col++)
            {
                var index = row * _columns + col;
                if (index >= count)
                    break;
                var child = Children[index];
                // 宽度给固定格子宽度，高度放开让子元素自己撑
                child.Measure(new Size(cell, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            totalHeight += rowHeight;
        }
        // Row spacing is added only between rows, so a single row gets none.
        totalHeight += (rows - 1) * RowSpacing;

        // When the width is unconstrained, the panel reports the single row's natural width; for
        // example, 4 children at 200 with spacing 10 give 830.
        return new Size(hasWidth ? availableSize.Width : _columns * cell + (_columns - 1) * ColumnSpacing,
            totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var count = Children.Count;
        if (count == 0)
            return finalSize;

        // 列数沿用 MeasureOverride 的结果，列宽按最终实际宽度平分
        var columns = Math.Clamp(_columns, 1, count);
        var cell = CellWidth(finalSize.Width, columns, ColumnSpacing);

        var rows = (count + columns - 1) / columns;
        double y = 0;
        for (var row = 0; row < rows; row++)
        {
            double rowHeight = 0;
            for (var col = 0; col < columns; col++)
            {
                var index = row * columns + col;
                if (index >= count)
                    break;
                // A first pass over the row finds its tallest child so that every cell in the row
                // can share that height.
                rowHeight = Math.Max(rowHeight, Children[index].DesiredSize.Height);
            }

            double x = 0;
            for (var col = 0; col < columns; col++)
            {
                var index = row * columns + col;
                if (index >= count)
                    break;
                var child = Children[index];
                // Every child gets the full cell width and row height, so a shorter child is
                // placed within the taller slot.
                child.Arrange(new Rect(x, y, cell, rowHeight));
                x += cell + ColumnSpacing;
            }

            y += rowHeight + RowSpacing;
        }

        return finalSize;
    }

    /// <summary>
    /// Written by MeasureOverride and read by ArrangeOverride, so arrange always depends on the
    /// latest measure pass.
    /// </summary>
    private int _columns = 1;
}
