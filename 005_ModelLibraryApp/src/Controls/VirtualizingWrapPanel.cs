/*
 * Lays items out in a grid of equal cells, with as many columns as fit the width, and creates
 * containers only for rows near the current vertical offset. Measure first resolves the cell size,
 * then derives columns, rows and extent and updates the scroll state. It then realizes the wanted
 * index range and removes or recycles every child outside that range. Arrange places each realized
 * child from its item index, shifted up by the offset. The panel is its own vertical-only
 * IScrollInfo: offset changes clamp and trigger a new measure, and collection changes drop
 * affected children for the next measure to regenerate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ModelLibrary.App.Controls;

/// <summary>
/// A <see cref="WrapPanel"/> analogue that realizes only the rows inside
/// the current viewport and recycles the rest.
/// </summary>
public sealed class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// NaN by default, meaning the width comes from measuring the first item; a change clears the
    /// cached cell so the next measure recomputes it.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(
            nameof(ItemWidth),
            typeof(double),
            typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                ResetCellSize));

    /// <summary>
    /// Same rule as ItemWidth: NaN means measured from the first item, and a change clears the
    /// cached cell.
    /// </summary>
    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(
            nameof(ItemHeight),
            typeof(double),
            typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                ResetCellSize));

    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    public double ItemHeight
    {
        get => (double)GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    /// <summary>
    /// Device-independent pixels per line step; a mouse wheel notch moves three steps.
    /// </summary>
    private const double ScrollLine = 24;

    /// <summary>
    /// Resetting to 0×0 is what makes ResolveCellSize treat the pitch as unknown and resolve it
    /// again.
    /// </summary>
    private static void ResetCellSize(DependencyObject panel, DependencyPropertyChangedEventArgs e) => ((VirtualizingWrapPanel)panel)._cellSize = default;

    /// <summary>
    /// Cell pitch shared by measure, arrange, BringIndexIntoView and MakeVisible; a zero width or
    /// height means it is not resolved yet.
    /// </summary>
    private Size _cellSize;
    /// <summary>
    /// Column count from the last measure, used to turn an item index into a row and column.
    /// </summary>
    private int _columns = 1;
    private Size _extent;
    private Size _viewport;
    /// <summary>
    /// Kept between 0 and extent height minus viewport height by UpdateScrollInfo and
    /// SetVerticalOffset.
    /// </summary>
    private double _verticalOffset;

    protected override Size MeasureOverride(Size availableSize)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        // Without an owning ItemsControl there are no items, so the panel asks for no space.
        if (owner is null)
        {
            return default;
        }

        // Touch InternalChildren so an interrupted earlier pass reconciles
        // before this one begins.
        _ = InternalChildren;

        var generator = ItemContainerGenerator;
        var count = owner.Items.Count;
        if (count == 0)
        {
            // The empty range 0..-1 matches no index, so every child is removed.
            CleanUpItems(0, -1);
            // A zero extent makes the maximum offset 0, so any old offset is pulled back to the
            // top.
            UpdateScrollInfo(availableSize, default, 1);
            return default;
        }

        var cell = ResolveCellSize(generator);

        // An unbounded width lays the items out in a single column.
        var availableWidth = double.IsInfinity(availableSize.Width)
            ? cell.Width
            : availableSize.Width;
        // Example: width 750 with 180-wide cells gives floor(4.17) = 4 columns, and 10 items need
        // ceil(2.5) = 3 rows; a width below one cell still gives 1 column.
        var columns = Math.Max(1, (int)Math.Floor(availableWidth / cell.Width));
        var rows = (int)Math.Ceiling(count / (double)columns);

        var extent = new Size(columns * cell.Width, rows * cell.Height);
        // Runs before the range below is computed, so the viewport and clamped offset it reads are
        // current.
        UpdateScrollInfo(availableSize, extent, columns);

        // Example: cells 200 high, 4 columns, offset 250, viewport 450 give rows 1..4 and items
        // 4..19; visible pixels 250–700 cover rows 1–3, so one spare row below is realized as
        // well.
        var firstRow = (int)Math.Floor(_verticalOffset / cell.Height);
        var lastRow = (int)Math.Ceiling((_verticalOffset + _viewport.Height) / cell.Height);
        var first = Math.Max(0, firstRow * columns);
        var last = Math.Min(count - 1, (lastRow + 1) * columns - 1);

        // Each container in range is realized in child order and measured to exactly one cell
        // before the out-of-range children are removed.
        RealizeRange(generator, first, last, cell);
        CleanUpItems(first, last);

        // With unbounded height, UpdateScrollInfo makes the viewport the whole extent, so every
        // row is realized and the panel reports its full size.
        if (double.IsInfinity(availableSize.Height))
        {
            return new Size(extent.Width, extent.Height);
        }

        // Bounded height: the panel fills the space it was given, and scrolling covers the rest of
        // the extent.
        return new Size(
            double.IsInfinity(availableSize.Width) ? extent.Width : availableSize.Width,
            availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var generator = ItemContainerGenerator;
        var children = InternalChildren;
        var cell = _cellSize;

        // Before any measure has resolved a cell there is no grid to place children on.
        if (cell.Width <= 0 || cell.Height <= 0)
        {
            return finalSize;
        }

        for (var index = 0; index < children.Count; index++)
        {
            // Maps the child slot back to its item index; a child without an item gives a negative
            // index and is skipped.
            var itemIndex = generator.IndexFromGeneratorPosition(new GeneratorPosition(index, 0));
            if (itemIndex < 0)
            {
                continue;
            }

            // Example: 4 columns, item 9 is row 2, column 1; with 180×200 cells and offset 250 it
            // lands at (180, 150).
            var row = itemIndex / _columns;
            var column = itemIndex % _columns;
            children[index].Arrange(new Rect(
                column * cell.Width,
                (row * cell.Height) - _verticalOffset,
                cell.Width,
                cell.Height));
        }

        return finalSize;
    }

    /// <summary>
    /// The grid pitch. Uniform by construction, so it is measured once from
    /// the first item rather than once per visible tile.
    /// </summary>
    private Size ResolveCellSize(IItemContainerGenerator generator)
    {
        // Explicit width and height win outright and no item is measured.
        if (!double.IsNaN(ItemWidth) && !double.IsNaN(ItemHeight))
        {
            _cellSize = new Size(ItemWidth, ItemHeight);
            return _cellSize;
        }

        // A cached pitch is reused until ResetCellSize clears it, and only ItemWidth or ItemHeight
        // changes do that.
        if (_cellSize.Width > 0 && _cellSize.Height > 0)
        {
            return _cellSize;
        }

        var start = generator.GeneratorPositionFromIndex(0);
        // Item 0's container is generated or reused; a new one becomes a child and is prepared so
        // its template applies before it is measured.
        using (generator.StartAt(start, GeneratorDirection.Forward, allowStartAtRealizedItem: true))
        {
            if (generator.GenerateNext(out var isNew) is not UIElement element)
            {
                _cellSize = new Size(180, 200); // nominal until a container arrives
                return _cellSize;
            }

            if (isNew)
            {
                AddInternalChild(element);
                generator.PrepareItemContainer(element);
            }

            // Infinite space yields the item's natural size, and the minimum of 1 keeps a
            // zero-size item from giving a zero pitch to the column and row divisions.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = element.DesiredSize;
            _cellSize = new Size(
                double.IsNaN(ItemWidth) ? Math.Max(1, desired.Width) : ItemWidth,
                double.IsNaN(ItemHeight) ? Math.Max(1, desired.Height) : ItemHeight);
        }

        return _cellSize;
    }

    private void RealizeRange(
        IItemContainerGenerator generator,
        int first,
        int last,
        Size cell)
    {
        if (last < first)
        {
            return;
        }

        var children = InternalChildren;
        var position = generator.GeneratorPositionFromIndex(first);
        // An Offset of 0 means the item already has a child at Index; otherwise Index is the
        // realized child before it, so the new child goes one slot after.
        var childIndex = position.Offset == 0 ? position.Index : position.Index + 1;

        // The generation batch is disposed when the method ends, including an early return.
        using var _ = generator.StartAt(position, GeneratorDirection.Forward, allowStartAtRealizedItem: true);
        for (var itemIndex = first; itemIndex <= last; itemIndex++, childIndex++)
        {
            if (generator.GenerateNext(out var isNew) is not UIElement element)
            {
                return;
            }

            // A reused container that is not among the children is inserted at the current slot
            // and prepared like a new one.
            var existing = isNew ? -1 : children.IndexOf(element);
            if (existing < 0)
            {
                if (childIndex >= children.Count)
                {
                    AddInternalChild(element);
                }
                else
                {
                    InsertInternalChild(childIndex, element);
                }

                generator.PrepareItemContainer(element);
            }
            else if (existing != childIndex)
            {
                RemoveInternalChildRange(existing, 1);
                // A container at the wrong slot is moved; if it sat before the target, removing it
                // shifts the target down one, so old slot 2 with target 5 reinserts at 4.
                InsertInternalChild(existing < childIndex ? childIndex - 1 : childIndex, element);
            }

            element.Measure(cell);
        }
    }

    private void CleanUpItems(int first, int last)
    {
        var children = InternalChildren;
        var generator = ItemContainerGenerator;

        // Virtualized containers are recycled through the recycling
        // generator rather than discarded when the owner asks for it.
        var owner = ItemsControl.GetItemsOwner(this);
        // Recycling happens only when the owner's VirtualizationMode is Recycling and the
        // generator supports it; otherwise containers are removed from the generator.
        var canRecycle = owner is not null
            && VirtualizingPanel.GetVirtualizationMode(owner) == VirtualizationMode.Recycling;

        // Walking backwards means removing a child never shifts the slots still to be visited.
        for (var childIndex = children.Count - 1; childIndex >= 0; childIndex--)
        {
            var position = new GeneratorPosition(childIndex, 0);
            var itemIndex = generator.IndexFromGeneratorPosition(position);
            if (itemIndex >= first && itemIndex <= last)
            {
                continue;
            }

            if (canRecycle && generator is IRecyclingItemContainerGenerator recycling)
            {
                recycling.Recycle(position, 1);
            }
            else
            {
                generator.Remove(position, 1);
            }

            // The visual child is removed whether its container was recycled or discarded.
            RemoveInternalChildRange(childIndex, 1);
        }
    }

    protected override void BringIndexIntoView(int index)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        // Indexes outside the item list, or a panel with no owner, are ignored.
        if (index < 0 || owner is null || index >= owner.Items.Count)
        {
            return;
        }

        var cell = _cellSize;
        // Until a cell height is known, a row's position cannot be computed.
        if (cell.Height <= 0)
        {
            return;
        }

        var row = index / _columns;
        var top = row * cell.Height;
        var bottom = top + cell.Height;

        // Example: 4 columns and 200-high cells put index 13 in row 3, spanning 600–800; with
        // offset 0 and viewport 450 the offset becomes 350.
        if (top < _verticalOffset)
        {
            SetVerticalOffset(top);
        }
        else if (bottom > _verticalOffset + _viewport.Height)
        {
            SetVerticalOffset(bottom - _viewport.Height);
        }
        else
        {
            return;
        }

        // Forces the remeasure at once, so the container for the index exists when the caller
        // continues.
        UpdateLayout();
    }

    /// <summary>
    /// Collection changes arrive out of phase with measure and arrange, so
    /// the generator must not be queried here; the affected children are
    /// dropped and the next measure realizes them again.
    /// </summary>
    protected override void OnItemsChanged(
        object sender,
        ItemsChangedEventArgs args)
    {
        switch (args.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
            case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
            case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                // Add is not listed here; it only needs the remeasure below. A moved container
                // still sits at its old position.
                RemoveInternalChildRange(args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move ? args.OldPosition.Index : args.Position.Index, args.ItemUICount);
                break;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                // A reset drops every child and returns to the top; the remeasure below realizes
                // the visible rows again.
                RemoveInternalChildRange(0, InternalChildren.Count);
                SetVerticalOffset(0);
                break;
        }

        InvalidateMeasure();
    }

    private void UpdateScrollInfo(Size availableSize, Size extent, int columns)
    {
        _columns = Math.Max(1, columns);

        // An unbounded dimension makes the viewport equal the extent there, which leaves a maximum
        // offset of 0.
        var viewport = new Size(
            double.IsInfinity(availableSize.Width) ? extent.Width : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? extent.Height : availableSize.Height);

        var changed = extent != _extent || viewport != _viewport;
        _extent = extent;
        _viewport = viewport;

        // Example: extent 1000, viewport 400, offset 600; if items drop so the extent becomes 800,
        // the offset is pulled back to 400.
        var maxOffset = Math.Max(0, _extent.Height - _viewport.Height);
        if (_verticalOffset > maxOffset)
        {
            _verticalOffset = maxOffset;
            changed = true;
        }

        if (changed)
        {
            // The ScrollViewer is told only when extent, viewport or offset actually changed.
            ScrollOwner?.InvalidateScrollInfo();
        }
    }

    // IScrollInfo

    public ScrollViewer? ScrollOwner { get; set; }

    public bool CanHorizontallyScroll { get; set; }

    public bool CanVerticallyScroll { get; set; }

    public double ExtentWidth => _extent.Width;

    public double ExtentHeight => _extent.Height;

    public double ViewportWidth => _viewport.Width;

    public double ViewportHeight => _viewport.Height;

    /// <summary>
    /// Always 0: the panel never scrolls sideways.
    /// </summary>
    public double HorizontalOffset => 0;

    public double VerticalOffset => _verticalOffset;

    public void SetVerticalOffset(double offset)
    {
        // The offset is clamped to 0..extent height minus viewport height; a change under 0.001 is
        // ignored and triggers no remeasure.
        var clamped = Math.Max(0, Math.Min(offset, Math.Max(0, _extent.Height - _viewport.Height)));
        if (Math.Abs(clamped - _verticalOffset) < 0.001)
        {
            return;
        }

        _verticalOffset = clamped;
        ScrollOwner?.InvalidateScrollInfo();
        // The new offset takes effect in the next measure, which realizes the rows now in view.
        InvalidateMeasure();
    }

    public void SetHorizontalOffset(double offset)
    {
        // No horizontal movement: rows fill the width.
    }

    public void LineUp() => SetVerticalOffset(VerticalOffset - ScrollLine);

    public void LineDown() => SetVerticalOffset(VerticalOffset + ScrollLine);

    public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - (ScrollLine * 3));

    public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + (ScrollLine * 3));

    /// <summary>
    /// A page moves by one full viewport height.
    /// </summary>
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);

    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);

    /// <summary>
    /// The horizontal commands do nothing, matching SetHorizontalOffset.
    /// </summary>
    public void LineLeft()
    {
    }

    public void LineRight()
    {
    }

    public void MouseWheelLeft()
    {
    }

    public void MouseWheelRight()
    {
    }

    public void PageLeft()
    {
    }

    public void PageRight()
    {
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        // A tile being focused or brought into view lands here: scroll its
        // row into view.
        var children = InternalChildren;
        for (var childIndex = 0; childIndex < children.Count; childIndex++)
        {
            // Matches the container itself or any element inside it.
            if (children[childIndex] != visual && !children[childIndex].IsAncestorOf(visual))
            {
                continue;
            }

            var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(
                new GeneratorPosition(childIndex, 0));
            if (itemIndex < 0)
            {
                // A container with no item index ends the search without scrolling.
                break;
            }

            var cell = _cellSize;
            var top = (itemIndex / _columns) * cell.Height;
            var bottom = top + cell.Height;

            // Same rule as BringIndexIntoView: scroll up to the row's top, or down until its
            // bottom is visible.
            if (top < VerticalOffset)
            {
                SetVerticalOffset(top);
            }
            else if (bottom > VerticalOffset + ViewportHeight)
            {
                SetVerticalOffset(bottom - ViewportHeight);
            }

            break;
        }

        // The rectangle is returned as given, not translated into panel coordinates.
        return rectangle;
    }
}
