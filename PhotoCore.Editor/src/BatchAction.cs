/*
 * Holds one batch export recipe as a JSON-serialisable settings object, together with a fixed set
 * of built-in recipes kept only in memory. Save writes the recipe to a file named after Name in an
 * actions folder under DocStore.Root. All reads every such file back and lists the files after the
 * built-ins. Deserialisation starts from a new instance, so the property defaults fill any field
 * that a saved file lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PhotoCore.Core;

namespace PhotoCore.Editor
{
    /// <summary>Ulozena davkova akcia: nastavenia exportu + sablona nazvu.</summary>
    public sealed class BatchAction
    {
        /// <summary>Integrovane recepty pre e-shop (oproti domacim akciam po mene, nemaju subory).</summary>
        public static readonly BatchAction[] Builtin = new[]
        {
            new BatchAction { Name = "E-shop: Google Merchant 1200 (biele, JPG)", Sizes = new() { "100 %" }, Format = "jpg", Quality = 90,
                RemoveBackground = true, SquareSize = 1200, SquarePadding = 6, AutoLevels = true, Pattern = "{nazov}-1200" },
            new BatchAction { Name = "E-shop: stvorec 2000 s tienom (JPG)", Sizes = new() { "100 %" }, Format = "jpg", Quality = 92,
                RemoveBackground = true, SquareSize = 2000, SquarePadding = 8, ProductShadow = true, AutoLevels = true, Pattern = "{nazov}-2000" },
            new BatchAction { Name = "E-shop: Heureka 800 (JPG)", Sizes = new() { "100 %" }, Format = "jpg", Quality = 88,
                SquareSize = 800, SquarePadding = 4, Pattern = "{nazov}-800" },
            new BatchAction { Name = "E-shop: produkt bez pozadia (PNG)", Sizes = new() { "100 %" }, Format = "png", Transparent = true,
                RemoveBackground = true, Pattern = "{nazov}-bez-pozadia" },
            new BatchAction { Name = "Web: WebP 1600 + 800", Sizes = new() { "sirka 1600", "sirka 800" }, Format = "webp", Quality = 82,
                Pattern = "{nazov}-{sirka}" }
        };
        /// <summary>
        /// Name also sets the file name on Save, so two actions whose names map to the same safe
        /// name overwrite each other.
        /// </summary>
        public string Name { get; set; } = "Akcia";
        public List<string> Sizes { get; set; } = new() { "100 %" };
        public string Format { get; set; } = "png";
        public int Quality { get; set; } = 92;
        public string Pattern { get; set; } = "{nazov}-{sirka}x{vyska}";
        public string Watermark { get; set; } = "none";
        public string WatermarkText { get; set; } = "PhotoCore";
        public string Position { get; set; } = "br";
        public double SizePercent { get; set; } = 18;
        public double Opacity { get; set; } = 0.6;
        public double Margin { get; set; } = 3;
        public string Color { get; set; } = "#FFFFFF";
        public bool Transparent { get; set; }
        public string? Folder { get; set; }
        public bool AutoLevels { get; set; }
        public int AiUpscale { get; set; }
        public string? FilterId { get; set; }
        public string? LutId { get; set; }
        public string? WatermarkFile { get; set; }
        /// <summary>Recept pre e-shop: bez pozadia a na biele platno stvorec.</summary>
        public bool RemoveBackground { get; set; }
        /// <summary>
        /// Defaults to zero; the built-in square recipes set it to 1200, 2000 or 800 together with
        /// SquarePadding.
        /// </summary>
        public int SquareSize { get; set; }
        public string SquareBackground { get; set; } = "#FFFFFF";
        public double SquarePadding { get; set; } = 8;
        public bool ProductShadow { get; set; }

        public static string Dir => Path.Combine(DocStore.Root, "actions");

        /// <summary>
        /// Each character listed by GetInvalidFileNameChars becomes one underscore, so the length
        /// is kept; on Windows "A/B: x" becomes "A_B_ x".
        /// </summary>
        public static string SafeName(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        public void Save()
        {
            // The call does nothing if the folder exists, so Save also works on first use.
            Directory.CreateDirectory(Dir);
            // This overwrites any earlier file with the same safe name.
            File.WriteAllText(Path.Combine(Dir, SafeName(Name) + ".json"),
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }

        public static List<BatchAction> All()
        {
            var result = new List<BatchAction>();
            // The result is a new list, but its items are the shared Builtin instances.
            if (!Directory.Exists(Dir)) return Builtin.ToList();
            foreach (var path in Directory.GetFiles(Dir, "*.json"))
            {
                // Each file is read on its own, so an unreadable or malformed file is skipped
                // without stopping the rest.
                try
                {
                    var a = JsonSerializer.Deserialize<BatchAction>(File.ReadAllText(path));
                    // A file that contains only JSON null deserialises to null and is dropped.
                    if (a != null) result.Add(a);
                }
                catch { }
            }
            // Built-ins always come first in array order, followed by saved actions sorted by
            // Name; a saved action with a built-in's name appears as a separate entry.
            return Builtin.Concat(result.OrderBy(x => x.Name)).ToList();
        }
    }
}
