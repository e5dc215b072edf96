using System.Numerics;

namespace ModelLibrary.Rendering.Scene;

public static class PlateArranger
{
    // Model space is Z-up.
    public static IReadOnlyList<Vector3> ArrangeSideBySide(
        IReadOnlyList<ModelBounds> bounds,
        float? targetWidthMm = null,
        float? targetDepthMm = null)
    {
        if (bounds.Count == 0)
        {
            return [];
        }

        if (bounds.Count == 1)
        {
            return [CenterSingle(bounds[0])];
        }

        var targetWidth = targetWidthMm ?? EstimateSquareWidth(bounds);
        // Larger footprints are shelved first. The area is computed in double.
        var order = Enumerable.Range(0, bounds.Count)
            .OrderByDescending(index => (double)bounds[index].SizeX * bounds[index].SizeY)
            .ToArray();
        var layout = Shelve(bounds, order, targetWidth);

        // Shelving to the plate width can leave a layout deeper than the plate. Try each width at
        // which another object joins the first shelf and keep the layout that overflows the plate
        // least.
        if (targetWidthMm is { } plateWidth &&
            targetDepthMm is { } plateDepth &&
            Overflow(layout, plateWidth, plateDepth) > 0f)
        {
            var width = 0f;
            foreach (var index in order)
            {
                // Each step widens the target by one more object plus its gap, so the trial widths
                // follow the first shelf's breaks.
                width += bounds[index].SizeX + Gap(bounds[index]);
                var attempt = Shelve(bounds, order, width);
                // A trial replaces the current layout only when it lowers the overflow by more
                // than 0.5 mm.
                if (Overflow(attempt, plateWidth, plateDepth) < Overflow(layout, plateWidth, plateDepth) - 0.5f)
                {
                    layout = attempt;
                }
            }
        }

        return layout.Offsets;
    }

    public static double? ScaleToFitTogether(IReadOnlyList<ModelBounds> bounds, float plateWidth, float plateDepth, float plateHeight)
    {
        if (bounds.Count == 0)
        {
            return null;
        }

        bool Fits(double scale)
        {
            var scaled = bounds.Select(item => ModelScaling.Scale(item, scale)).ToArray();
            // A model taller than the plate fails at this scale however it is arranged.
            if (scaled.Any(item => item.MaxZ - item.MinZ > plateHeight + 0.01f))
            {
                return false;
            }

            var offsets = ArrangeSideBySide(scaled, targetWidthMm: plateWidth, targetDepthMm: plateDepth);
            var width = Enumerable.Range(0, scaled.Length).Max(i => scaled[i].MaxX + offsets[i].X) -
                Enumerable.Range(0, scaled.Length).Min(i => scaled[i].MinX + offsets[i].X);
            var depth = Enumerable.Range(0, scaled.Length).Max(i => scaled[i].MaxY + offsets[i].Y) -
                Enumerable.Range(0, scaled.Length).Min(i => scaled[i].MinY + offsets[i].Y);
            return width <= plateWidth + 0.01f && depth <= plateDepth + 0.01f;
        }

        // Null means either that the models already fit at full size, or that no scale down to
        // 0.05 fits.
        if (Fits(1d))
        {
            return null;
        }

        // The scale shrinks by 1% per step: 0.99, 0.9801 and so on. The result is floored to three
        // decimals, so 0.9801 gives 0.980.
        for (var scale = 0.99d; scale >= 0.05d; scale *= 0.99d)
        {
            if (Fits(scale))
            {
                return Math.Floor(scale * 1000d) / 1000d;
            }
        }

        return null;
    }

    /// <summary>
    /// Offsets are overwritten in place. Groups, bounds and offsets are parallel by index. The
    /// result says whether the final layout fits the bed.
    /// </summary>
    public static bool FitOnBed(Vector3[] offsets, IReadOnlyList<ModelBounds> bounds, IReadOnlyList<int> groups, float bedWidth, float bedDepth)
    {
        if (offsets.Length == 0)
        {
            return true;
        }

        // An arrangement whose extent already fits the bed is only slid onto it, not re-packed.
        if (SlideOnto(offsets, bounds, bedWidth, bedDepth, tolerance: 0.01f))
        {
            return true;
        }

        // The models of one group are packed as one block: the block's footprint is the union of
        // its members' bounds, and every member takes the block's offset.
        var blocks = groups.Distinct().ToArray();
        var blockBounds = blocks.Select(group =>
        {
            var members = Enumerable.Range(0, bounds.Count).Where(index => groups[index] == group).Select(index => bounds[index]).ToArray();
            return new ModelBounds(
                members.Min(member => member.MinX),
                members.Min(member => member.MinY),
                members.Min(member => member.MinZ),
                members.Max(member => member.MaxX),
                members.Max(member => member.MaxY),
                members.Max(member => member.MaxZ));
        }).ToArray();

        // The fallback layout is centred on the origin, so it is shifted to the bed's centre.
        var packed = PackOnBed(blockBounds, bedWidth, bedDepth)
            ?? ArrangeSideBySide(blockBounds, bedWidth, bedDepth)
                .Select(offset => offset + new Vector3(bedWidth / 2f, bedDepth / 2f, 0f)).ToArray();
        for (var index = 0; index < offsets.Length; index++)
        {
            offsets[index] = packed[Array.IndexOf(blocks, groups[index])];
        }

        return SlideOnto(offsets, bounds, bedWidth, bedDepth, tolerance: 0.01f);
    }

    /// <summary>
    /// Packs whole blocks onto the bed when every one of them fits, preserving each one's internal
    /// arrangement.
    /// </summary>
    /// <remarks>
    /// Blocks are placed in rows, deepest first, each into the first row with room for it. Rows
    /// running along the bed's width are tried first, then rows running along its depth. The used
    /// area is centred on the bed.
    /// </remarks>
    private static Vector3[]? PackOnBed(IReadOnlyList<ModelBounds> bounds, float bedWidth, float bedDepth)
    {
        // The 4 mm margin lies between blocks and between rows, not at the bed's edges.
        const float margin = 4f;

        foreach (var acrossRows in new[] { true, false })
        {
            var rowLimit = acrossRows ? bedWidth : bedDepth;
            var crossLimit = acrossRows ? bedDepth : bedWidth;
            var rows = new List<(float Along, float Depth, float AlongEnd)>();
            var placed = new (float Along, float Across)[bounds.Count];
            var fits = true;

            foreach (var index in Enumerable.Range(0, bounds.Count).OrderByDescending(i => acrossRows ? bounds[i].SizeY : bounds[i].SizeX))
            {
                var item = bounds[index];
                float Thickness(ModelBounds value) => acrossRows ? value.SizeX : value.SizeY;
                float Long(ModelBounds value) => acrossRows ? value.SizeY : value.SizeX;

                // A block joins the first row that is deep enough and still has room along its
                // length.
                var rowIndex = rows.FindIndex(candidate => Long(item) <= candidate.Depth && candidate.AlongEnd + margin + Thickness(item) <= rowLimit);
                if (rowIndex < 0)
                {
                    var row = rows.Count == 0 ? 0f : rows[^1].Along + rows[^1].Depth + margin;
                    // The loop still finishes so that every block has a placement, but this
                    // orientation is then discarded.
                    if (row + Long(item) > crossLimit || Thickness(item) > rowLimit)
                    {
                        fits = false;
                    }

                    // The row starts at minus the margin, so its first block lands at 0.
                    rows.Add((row, Long(item), -margin));
                    rowIndex = rows.Count - 1;
                }

                var (rowAlong, rowDepth, alongEnd) = rows[rowIndex];
                placed[index] = (alongEnd + margin, rowAlong);
                rows[rowIndex] = (rowAlong, rowDepth, alongEnd + margin + Thickness(item));
            }

            if (!fits)
            {
                continue;
            }

            var used = rows.Max(row => row.AlongEnd);
            var crossUsed = rows[^1].Along + rows[^1].Depth;
            var marginAlong = (rowLimit - used) / 2f;
            var marginAcross = (crossLimit - crossUsed) / 2f;

            Vector3 At(int index)
            {
                var item = bounds[index];
                var along = placed[index].Along + marginAlong;
                var across = placed[index].Across + marginAcross;
                var (x, y) = acrossRows ? (along, across) : (across, along);
                // Subtracting the minimum corner puts each block's corner at its placement and
                // rests it on Z = 0.
                return new Vector3(x - item.MinX, y - item.MinY, -item.MinZ);
            }

            return Enumerable.Range(0, bounds.Count).Select(At).ToArray();
        }

        return null;
    }

    // Moves the whole layout onto the bed when its extent fits the bed.
    private static bool SlideOnto(Vector3[] offsets, IReadOnlyList<ModelBounds> bounds, float bedWidth, float bedDepth, float tolerance)
    {
        var left = Enumerable.Range(0, offsets.Length).Min(index => bounds[index].MinX + offsets[index].X);
        var right = Enumerable.Range(0, offsets.Length).Max(index => bounds[index].MaxX + offsets[index].X);
        var front = Enumerable.Range(0, offsets.Length).Min(index => bounds[index].MinY + offsets[index].Y);
        var back = Enumerable.Range(0, offsets.Length).Max(index => bounds[index].MaxY + offsets[index].Y);

        // A layout larger than the bed is left where it is.
        if (right - left > bedWidth + tolerance || back - front > bedDepth + tolerance)
        {
            return false;
        }

        // The shift is only as large as needed to bring the layout inside the bed. For example, a
        // left edge at -5 moves the layout by +5.
        var slide = new Vector3(
            left < 0f ? -left : right > bedWidth ? bedWidth - right : 0f,
            front < 0f ? -front : back > bedDepth ? bedDepth - back : 0f,
            0f);
        for (var index = 0; index < offsets.Length; index++)
        {
            offsets[index] += slide;
        }

        return true;
    }

    private static float Overflow((Vector3[] Offsets, float Width, float Depth) layout, float plateWidth, float plateDepth)
    {
        // Sums the excess width and depth. Zero means the layout fits the plate.
        return MathF.Max(0f, layout.Width - plateWidth) + MathF.Max(0f, layout.Depth - plateDepth);
    }

    // The gap grows with the object's footprint, with a minimum of 1 mm.
    private static float Gap(ModelBounds item) => MathF.Max(MathF.Max(item.SizeX, item.SizeY) * 0.12f, 1f);

    // Shelves the items in the given order up to the target width, and reports the
    // extent the layout actually occupies.
    private static (Vector3[] Offsets, float Width, float Depth) Shelve(
        IReadOnlyList<ModelBounds> bounds, int[] order, float targetWidth)
    {
        var offsets = new Vector3[bounds.Count];
        float rowX = 0, rowY = 0, rowDepth = 0;
        float occupiedWidth = 0;

        foreach (var index in order)
        {
            var item = bounds[index];
            var gap = Gap(item);

            // Wrap to the next shelf before the target width is exceeded.
            if (rowX > 0 && rowX + item.SizeX > targetWidth)
            {
                // The gap between shelves comes from the object that starts the new shelf.
                rowY += rowDepth + gap;
                rowX = 0;
                rowDepth = 0;
            }

            offsets[index] = new Vector3(rowX - item.MinX, rowY - item.MinY, -item.MinZ);
            rowX += item.SizeX + gap;
            rowDepth = MathF.Max(rowDepth, item.SizeY);
            // The trailing gap is not counted as occupied width.
            occupiedWidth = MathF.Max(occupiedWidth, rowX - gap);
        }

        var centerX = -occupiedWidth / 2f;
        var centerY = -(rowY + rowDepth) / 2f;
        for (var i = 0; i < offsets.Length; i++)
        {
            offsets[i].X += centerX;
            offsets[i].Y += centerY;
        }

        return (offsets, occupiedWidth, rowY + rowDepth);
    }

    // A single model is centred on its footprint and rests on Z = 0.
    private static Vector3 CenterSingle(ModelBounds bounds)
    {
        return new Vector3(
            -(bounds.MinX + (bounds.SizeX / 2f)),
            -(bounds.MinY + (bounds.SizeY / 2f)),
            -bounds.MinZ);
    }

    private static float EstimateSquareWidth(IReadOnlyList<ModelBounds> bounds)
    {
        double totalArea = 0;
        foreach (var item in bounds)
        {
            totalArea += (double)item.SizeX * item.SizeY;
        }

        if (!(totalArea > 0))
        {
            return 100f;
        }

        // For example, a total area of 10000 mm² gives a width of 130 mm. A zero or NaN area falls
        // back to 100 mm.
        return (float)(Math.Sqrt(totalArea) * 1.3);
    }
}
