namespace NorroNix.Engine.Compare;

/// <summary>One step of an edit script over two token sequences.</summary>
internal enum DiffOp : byte { Keep, DeleteA, InsertB }

/// <summary>
/// An exact minimal edit script over integer tokens — the Myers O(ND) difference
/// algorithm (middle-snake form). <c>null</c> means the budget was exhausted and the
/// caller falls back; the cost grows with the number of edits, not the product of the
/// lengths.
/// </summary>
internal static class Diff
{
    /// <summary>
    /// Returns the edit script in order, or null when the search would spend more than
    /// <paramref name="maxCost"/>. Each wave of the middle-snake search is charged before
    /// it runs, one unit per diagonal it visits.
    /// </summary>
    public static List<DiffOp>? Script(int[] a, int[] b, long maxCost = 400_000_000)
    {
        var script = new List<DiffOp>(a.Length + b.Length);
        var budget = new Budget(maxCost);
        // On a budget failure the partly built script is discarded and null is returned.
        return Run(a, 0, a.Length, b, 0, b.Length, script, budget) ? script : null;
    }

    /// <summary>A single mutable cell, held by reference so the recursion shares it.</summary>
    private sealed class Budget(long remaining)
    {
        /// <summary>True if the amount could be spent; false once the budget is gone.</summary>
        public bool Spend(long amount)
        {
            // The budget can go negative; once it does, every later Spend fails too, which stops
            // all pending recursion.
            remaining -= amount;
            return remaining >= 0;
        }
    }

    private static bool Run(int[] a, int aLo, int aHi, int[] b, int bLo, int bHi, List<DiffOp> ops, Budget budget)
    {
        // Strip the common prefix and suffix first.
        int start = 0;
        while (aLo + start < aHi && bLo + start < bHi && a[aLo + start] == b[bLo + start])
        {
            start++;
        }

        int end = 0;
        // The suffix scan stops at the stripped prefix so the two never overlap on a short input.
        while (aHi - end > aLo + start && bHi - end > bLo + start && a[aHi - end - 1] == b[bHi - end - 1])
        {
            end++;
        }

        // Keep steps for the prefix are emitted before the inner script and Keep steps for the
        // suffix after it, preserving sequence order.
        for (int k = 0; k < start; k++) ops.Add(DiffOp.Keep);
        aLo += start;
        bLo += start;
        aHi -= end;
        bHi -= end;

        // With one side empty the rest is pure insertion or deletion, and no search is needed.
        if (aLo == aHi)
        {
            for (int j = bLo; j < bHi; j++) ops.Add(DiffOp.InsertB);
        }
        else if (bLo == bHi)
        {
            for (int i = aLo; i < aHi; i++) ops.Add(DiffOp.DeleteA);
        }
        else
        {
            (int x, int y, int u, int v)? snake = MiddleSnake(a, aLo, aHi, b, bLo, bHi, budget);
            if (snake is not { } found)
            {
                return false;
            }

            var (x, y, u, v) = found;
            // The halves are solved left then right so operations are appended in sequence order.
            if (!Run(a, aLo, x, b, bLo, y, ops, budget))
            {
                return false;
            }

            // The snake from x to u is a run of matches and is emitted as Keep between the halves.
            for (int k = x; k < u; k++) ops.Add(DiffOp.Keep);

            if (!Run(a, u, aHi, b, v, bHi, ops, budget))
            {
                return false;
            }
        }

        for (int k = 0; k < end; k++) ops.Add(DiffOp.Keep);
        return true;
    }

    /// <summary>
    /// The middle snake of the Myers graph, where the forward and backward searches
    /// first overlap. It always lies on some shortest script, so splitting there recovers
    /// an optimal script.
    /// </summary>
    private static (int X, int Y, int U, int V)? MiddleSnake(int[] a, int aLo, int aHi, int[] b, int bLo, int bHi, Budget budget)
    {
        int n = aHi - aLo, m = bHi - bLo;
        int delta = n - m;
        bool oddDelta = (delta & 1) != 0;

        // Furthest-reaching distances for the forward and backward waves, indexed by
        // diagonal. The waves meet within (n + m + 1) / 2 steps.
        int max = (n + m + 1) / 2, off = max + 1;
        var forward = new int[2 * max + 3];
        var backward = new int[2 * max + 3];
        // The seed at diagonal 1 makes the d = 0 step start at x = 0.
        forward[off + 1] = 0;
        backward[off + 1] = 0;

        for (int d = 0; d <= max; d++)
        {
            // Each wave is charged one unit per diagonal it visits.
            if (!budget.Spend(2 * d + 1))
            {
                return null;
            }

            for (int k = -d; k <= d; k += 2)
            {
                int x = k == -d || (k != d && forward[off + k - 1] < forward[off + k + 1])
                    ? forward[off + k + 1]
                    : forward[off + k - 1] + 1;
                int y = x - k;
                int x0 = x, y0 = y;
                while (x < n && y < m && a[aLo + x] == b[bLo + y]) { x++; y++; }
                forward[off + k] = x;

                // Forward diagonal k faces backward diagonal delta - k, measured from the opposite
                // corner.
                int c = delta - k;
                // With an odd delta, overlap can only first appear during a forward wave, and only
                // against backward diagonals already reached at d - 1.
                if (oddDelta && c >= -(d - 1) && c <= d - 1 && x + backward[off + c] >= n)
                {
                    return (aLo + x0, bLo + y0, aLo + x, bLo + y);
                }
            }

            for (int k = -d; k <= d; k += 2)
            {
                int x = k == -d || (k != d && backward[off + k - 1] < backward[off + k + 1])
                    ? backward[off + k + 1]
                    : backward[off + k - 1] + 1;
                int y = x - k;
                int x0 = x, y0 = y;
                // The backward wave measures x and y from the ends, so it matches tokens counting
                // down from aHi and bHi.
                while (x < n && y < m && a[aHi - 1 - x] == b[bHi - 1 - y]) { x++; y++; }
                backward[off + k] = x;

                int c = delta - k;
                if (!oddDelta && c >= -d && c <= d && x + forward[off + c] >= n)
                {
                    // Backward coordinates are converted back to absolute start and end points of
                    // the snake.
                    return (aHi - x, bHi - y, aHi - x0, bHi - y0);
                }
            }
        }

        return null;
    }
}
