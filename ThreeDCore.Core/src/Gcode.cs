namespace ThreeDCore.Core;

/// <summary>Čítanie G-kódu pre simuláciu: línie pohybov, vrstvy podľa Z, bezpečný limit pre obrovské súbory.</summary>
public static class Gcode
{
    /// <summary>
    /// One straight segment from (X0,Y0) to (X1,Y1); Tool is the last T number seen before the
    /// move.
    /// </summary>
    public sealed record Move(float X0, float Y0, float X1, float Y1, bool Extruding, int Tool);

    /// <summary>Jedna Z-vrstva s pohybmi na vykreslenie 3D preview.</summary>
    public sealed record Layer(float Z, List<Move> Moves)
    {
        public int Extrusions => Moves.Count(m => m.Extruding);
    }

    /// <summary>
    /// Načíta pohyby G0/G1 zo súboru a zoradí ich do vrstiev podľa Z. <paramref name="maxMoves"/> obmedzí počet
    /// pohybov ako poistka pre 3D náhľad veľmi veľkých súborov.
    /// </summary>
    public static List<Layer> Read(string path, int maxMoves = 4_000_000)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Keyed by Z in thousandths, so Z 0.2 and 0.2000001 both map to key 200 and share one
        // layer.
        var layers = new Dictionary<int, Layer>();
        Layer? current = null;
        float x = 0, y = 0, z = 0, eAbs = 0;
        bool absolute = true, eAbsolute = true;
        int tool = 0;
        int count = 0;

        foreach (var raw in File.ReadLines(path))
        {
            var line = raw;
            int semi = line.IndexOf(';');
            // Everything after ';' is a comment; a line that is only a comment ends up empty and
            // is skipped.
            if (semi >= 0) line = line[..semi];
            line = line.Trim();
            if (line.Length == 0) continue;

            // Zmena nástroja: riadok začína "Tn".
            if (line[0] == 'T' && line.Length > 1 && char.IsDigit(line[1]))
            {
                // A bad number after T leaves tool at 0, since TryParse writes its default on
                // failure.
                int.TryParse(line[1..].Split(' ')[0], out tool);
                continue;
            }
            if (line.StartsWith("G90")) { absolute = true; continue; }
            if (line.StartsWith("G91")) { absolute = false; continue; }
            if (line.StartsWith("M82")) { eAbsolute = true; continue; }
            if (line.StartsWith("M83")) { eAbsolute = false; continue; }
            if (line.StartsWith("G92"))
            {
                foreach (var tok in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (tok.Length > 1 && tok[0] == 'E' &&
                        float.TryParse(tok[1..], System.Globalization.NumberStyles.Float, inv, out var e)) eAbs = e;
                continue;
            }
            if (!(line.StartsWith("G0 ") || line.StartsWith("G1 ") || line == "G0" || line == "G1")) continue;

            float nx = x, ny = y, nz = z, dE = 0f;
            foreach (var tok in line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                if (tok.Length < 2) continue;
                if (!float.TryParse(tok[1..], System.Globalization.NumberStyles.Float, inv, out float v)) continue;
                switch (char.ToUpperInvariant(tok[0]))
                {
                    case 'X': nx = absolute ? v : x + v; break;
                    case 'Y': ny = absolute ? v : y + v; break;
                    case 'Z': nz = absolute ? v : z + v; break;
                    case 'E':
                        // In absolute E mode the delta is the change from the running total, e.g.
                        // E5.2 after E5.0 gives 0.2.
                        dE = eAbsolute ? v - eAbs : v;
                        eAbs = eAbsolute ? v : eAbs + v;
                        break;
                }
            }
            z = nz;
            // Extrusion needs both positive E and XY travel, so Z-only moves and retractions never
            // count as printing.
            bool extruding = dE > 1e-5f && (Math.Abs(nx - x) > 1e-4f || Math.Abs(ny - y) > 1e-4f);
            // Moves with no XY change are dropped, though Z has already been taken from them
            // above.
            if ((extruding || !(Math.Abs(nx - x) < 1e-4f) || !(Math.Abs(ny - y) < 1e-4f)))
            {
                if (extruding)
                {
                    // A new layer starts only on an extruding move, so travel keeps drawing into
                    // the last printed layer.
                    int key = (int)MathF.Round(z * 1000f);
                    if (!layers.TryGetValue(key, out current))
                    {
                        current = new Layer(z, new List<Move>());
                        layers[key] = current;
                    }
                }
                // Travel before the first extrusion has no layer and is discarded; later travel is
                // added to the current layer.
                current ??= layers.Values.FirstOrDefault();
                current?.Moves.Add(new Move(x, y, nx, ny, extruding, tool));
                x = nx; y = ny;
                // The cap counts only stored moves, so a truncated file still yields its lower
                // layers in order.
                if (++count >= maxMoves) break;
            }
        }

        // Layers that hold only travel are dropped, and sorting by Z restores print order even if
        // Z went back down.
        return layers.Values.Where(l => l.Extrusions > 0).OrderBy(l => l.Z).ToList();
    }

    /// <summary>
    /// Odhadovaný čas tlače (z Prusa.ReadGcodeStats) a spotreba materiálu v gramoch pre každý extrudér,
    /// čítaná z komentára "filament used [g]" na konci súboru.
    /// </summary>
    public static (TimeSpan? time, List<double> grams) Stats(string path)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var g = new List<double>();
        // Only the last 600 lines are read; when a filament comment appears more than once, the
        // one nearest the end wins.
        foreach (var line in File.ReadLines(path).Reverse().Take(600))
        {
            if (g.Count == 0 && line.StartsWith("; filament used [g]"))
                g = line.Split('=')[1].Split(',').Select(t => double.TryParse(t.Trim(), System.Globalization.NumberStyles.Float, inv, out var v) ? v : 0.0).ToList();
        }
        return (Prusa.ReadGcodeStats(path).Item1, g);
    }

    /// <summary>
    /// Cena za spotrebovaný materiál a čas tlače: vráti (total, material, time).
    /// Cena filamentu je z Printer.Filaments (inak 25 za kg), čas z Printer.CostPerHour.
    /// </summary>
    public static (double total, double material, double time) Price(Printer printer, IReadOnlyList<double> grams, TimeSpan? time)
    {
        double mat = 0;
        for (int i = 0; i < grams.Count; i++)
        {
            // Extruders beyond the configured filaments fall back to 25 per kg.
            var f = i < printer.Filaments.Count ? printer.Filaments[i] : null;
            mat += grams[i] / 1000.0 * (f?.PricePerKg ?? 25.0);
        }
        // An unknown time adds no time cost, only material.
        var t = (time ?? TimeSpan.Zero).TotalHours * printer.CostPerHour;
        return (mat + t, mat, t);
    }
}
