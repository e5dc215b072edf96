namespace ModelLibrary.Rendering.Loaders;

/// <summary>
///     Decodes OrcaSlicer's 3MF paint codes into the dominant state index.
///     The code is read as hex nibbles from the end of the string toward its start. A nibble whose low two
///     bits are zero is a leaf: its upper bits give the state, where 3 means the following nibble holds the
///     state minus 3. Any other nibble is a tree node: the low two bits name the split, and the next
///     split + 1 subtrees share the node's weight evenly. Reading starts with weight 1.0.
///     The chosen state is the one holding the most weight, ties broken by the smaller index.
/// </summary>
public static class PaintColorDecoder
{

    /// <summary>
    /// Bounds recursion on deeply nested codes; deeper input fails decoding and returns state 0.
    /// </summary>
    private const int MaxDepth = 16;

    public static int Decode(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // Common case: a single direct-index nibble (0-2) needs no weighting or tree walk at all.
        if (text.Length == 1)
        {
            var single = Nibble(text[0]);
            // Nibbles 0, 4 and 8 are leaves for states 0, 1 and 2; anything else goes through the
            // full walk.
            if (single >= 0 && (single & 3) == 0 && single >> 2 < 3)
            {
                return single >> 2;
            }
        }

        // States of 255 or more all count toward slot 255.
        var tallies = new double[256];
        var position = text.Length - 1;
        if (!Read(text, ref position, 1.0, 0, tallies))
        {
            return 0;
        }

        var best = 0;
        // The strict greater-than keeps the smaller index on a tie.
        for (var state = 1; state < tallies.Length; state++)
        {
            if (tallies[state] > tallies[best])
            {
                best = state;
            }
        }

        return best;
    }

    private static bool Read(string text, ref int position, double weight, int depth, double[] tallies)
    {
        if (position < 0 || depth > MaxDepth)
        {
            return false;
        }

        var nibble = Nibble(text[position--]);
        if (nibble < 0)
        {
            return false;
        }

        var split = nibble & 3;
        if (split == 0)
        {
            var state = nibble >> 2;
            if (state == 3)
            {
                if (position < 0)
                {
                    return false;
                }

                var extension = Nibble(text[position--]);
                if (extension < 0)
                {
                    return false;
                }

                // Example: code "53" reads '3' as a split of 4 children? No: nibble 0xC is state
                // 3, so "2C" gives state 2 + 3 = 5.
                state = extension + 3;
            }

            tallies[Math.Min(state, tallies.Length - 1)] += weight;
            return true;
        }

        var children = split + 1;
        for (var child = 0; child < children; child++)
        {
            // Any truncated or invalid subtree fails the whole code, so no partial tallies are
            // used.
            if (!Read(text, ref position, weight / children, depth + 1, tallies))
            {
                return false;
            }
        }

        return true;
    }

    private static int Nibble(char character) =>
        character switch
        {
            >= '0' and <= '9' => character - '0',
            >= 'A' and <= 'F' => character - 'A' + 10,
            >= 'a' and <= 'f' => character - 'a' + 10,
            _ => -1
        };
}
