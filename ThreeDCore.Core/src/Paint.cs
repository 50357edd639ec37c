using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ThreeDCore.Core;

/// <summary>
/// Per-triangle paint states + the PrusaSlicer-style segmentation hex string.
/// Run-length line format (additive, optional) — "RLE: 1x5000,0x3210,2x800":
///   count x state tokens, comma-separated. Absent RLE ⇒ legacy all-0 mesh.
/// </summary>
public static class Paint
{
    /// <summary>RLE-encode a per-triangle state array ("1x5000,0x3210,…");
    /// null when empty or all-zero.</summary>
    public static string? Encode(IReadOnlyList<byte> states)
    {
        if (states == null || states.Count == 0 || states.All(s => s == 0))
            return null;
        var sb = new StringBuilder();
        byte cur = states[0];
        int run = 1;
        // Commas go only between tokens, so the output never starts or ends with one.
        void Flush() { if (sb.Length > 0) sb.Append(','); sb.Append(cur).Append('x').Append(run); }
        for (int i = 1; i < states.Count; i++)
        {
            if (states[i] == cur) run++;
            else { Flush(); cur = states[i]; run = 1; }
        }
        // The final run is never flushed inside the loop, so it is written here.
        Flush();
        return sb.ToString();
    }

    /// <summary>Decode an RLE paint string into exactly triangleCount states
    /// (extra runs cut off, missing tail padded 0); null when absent, malformed
    /// or yielding no states.</summary>
    public static List<byte>? Decode(string? rle, int triangleCount)
    {
        if (string.IsNullOrWhiteSpace(rle) || triangleCount <= 0) return null;
        var states = new List<byte>(triangleCount);
        foreach (var token in rle.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = token.Split('x');
            // Any token not shaped like "state x count" rejects the whole string rather than being
            // skipped.
            if (p.Length != 2 || !byte.TryParse(p[0], out var s) || !int.TryParse(p[1], out var n))
                return null;
            // A zero or negative count adds nothing, and filling stops once triangleCount states
            // exist.
            for (int i = 0; i < n && states.Count < triangleCount; i++) states.Add(s);
        }
        // If every run has a count of zero or less, the string gives no states and is treated as
        // absent.
        if (states.Count == 0) return null;
        while (states.Count < triangleCount) states.Add(0);
        return states;
    }

    /// <summary>
    /// PrusaSlicer-style segmentation hex string for a single state:
    /// state 0 → null; state 1 → "4"; state 2 → "8"; state 3 and above →
    /// "C" followed by one nibble holding (state - 3).
    /// </summary>
    public static string? Segmentation(int state)
    {
        if (state <= 0) return null;
        // The first two bits are always clear, so states 1 and 2 give one nibble and states 3 and
        // up give two.
        var bits = new List<bool> { false, false };
        if (state < 3) { bits.Add((state & 1) != 0); bits.Add((state & 2) != 0); }
        else
        {
            bits.Add(true); bits.Add(true);
            int rest = state - 3;
            // Only the low four bits of (state - 3) are kept. For example, state 5 gives rest 2
            // and encodes as "C2".
            for (int k = 0; k < 4; k++) { bits.Add((rest & 1) != 0); rest >>= 1; }
        }
        const string hex = "0123456789ABCDEF";
        var sb = new StringBuilder();
        for (int i = 0; i < bits.Count; i += 4)
        {
            int v = 0;
            // Bit k of each group of four sets value 1 << k. For example, state 1 gives bits
            // 0,0,1,0, which is 4.
            for (int k = 0; k < 4 && i + k < bits.Count; k++) if (bits[i + k]) v |= 1 << k;
            sb.Append(hex[v]);
        }
        return sb.ToString();
    }

    public static Dictionary<int, int> Histogram(IReadOnlyList<byte> states)
    {
        var h = new Dictionary<int, int>();
        // Empty input gives an empty map, and states that never occur get no key.
        foreach (var s in states) h[s] = h.GetValueOrDefault(s) + 1;
        return h;
    }
}
