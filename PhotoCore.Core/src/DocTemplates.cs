/*
 * Builds ready-made documents such as social posts, print layouts and e-shop images from a static
 * catalogue of templates. Each catalogue entry has a fixed canvas size and a Build delegate that
 * uses four private helpers to add gradient, shape and text layers through Editing and adjust
 * their properties. Create makes a blank white document, runs that delegate, then renames every
 * text layer after its content and touches the document. Find looks an entry up by Id, and
 * Categories lists the category strings the entries use.
 */
using System.Text.Json;
using ClipCore.Core;

namespace PhotoCore.Core;

/// <summary>
/// Pripravené šablóny dokumentov: 1080x1080 príspevok, story, titulka, plagát, vizitka, pozvánka...
/// Každá šablóna sa pri vytvorení postaví z vrstiev na príslušné platno (vektorové tvary + vložené texty).
/// </summary>
public static class DocTemplates
{
    /// <summary>
    /// Returns the new layer so a caller can change it further, as the YouTube entry does when it
    /// moves X and adds a stroke. maxWidth and letter default to 0 and are passed to the text
    /// settings unchanged.
    /// </summary>
    private static Layer Text(Document d, string text, double x, double y, double size,
        string color = "#FFFFFF", string font = "poppins-bold", string align = "center", double maxWidth = 0, double letter = 0)
    {
        var t = Editing.AddTextLayer(d, text, size);
        // Position is set after creation, so Editing's own placement is always overwritten.
        t.X = x; t.Y = y;
        t.Text.Color = color; t.Text.FontId = font; t.Text.Align = align; t.Text.MaxWidth = maxWidth; t.Text.LetterSpacing = letter;
        return t;
    }

    /// <summary>
    /// kind picks the shape type; the entries use "rect", "ellipse" and "star". A null fill gives
    /// an outline-only frame, as in the invitation and diploma.
    /// </summary>
    private static Layer Rect(Document d, double x, double y, double w, double h, string? fill,
        double radius = 0, string? stroke = null, double strokeWidth = 0, string kind = "rect")
    {
        var r = Editing.AddShapeLayer(d, kind, w, h, fill, stroke);
        r.X = x; r.Y = y;
        r.Shape.CornerRadius = radius;
        // Stroke width is applied only when a stroke colour is given. A width passed without a
        // colour is ignored.
        if (stroke != null) r.Shape.StrokeWidth = strokeWidth;
        return r;
    }

    /// <summary>
    /// Always builds exactly two stops, c0 at position 0 and c1 at position 1. Any stops Editing
    /// created are replaced. The layer is always named "Pozadie".
    /// </summary>
    private static Layer Gradient(Document d, string c0, string c1, double angle = 90, string kind = "linear")
    {
        var g = Editing.AddGradientLayer(d, kind);
        g.Name = "Pozadie";
        g.Gradient.Angle = angle;
        g.Gradient.Stops = new List<GradientStop> { new() { Pos = 0, Color = c0 }, new() { Pos = 1, Color = c1 } };
        return g;
    }

    /// <summary>
    /// Assigns a whole new LayerStyle, so any style already on the layer is replaced, not merged.
    /// The shadow is always black with zero horizontal offset.
    /// </summary>
    private static void Shadow(Layer l, double blur = 24, double y = 10, double opacity = 0.45)
        => l.Style = new LayerStyle { Shadow = new StyleShadow { X = 0, Y = y, Blur = blur, Opacity = opacity, Color = "#000000" } };

    /// <summary>Vytvorí nový dokument zo šablóny a pomenuje textové vrstvy podľa ich obsahu.</summary>
    public static Document Create(DocTemplate t)
    {
        // The white background is only a default. Several Build delegates overwrite d.Background
        // themselves.
        var d = Editing.CreateDocument(t.Name, t.Width, t.Height, "#FFFFFF");
        // Build runs on every Create call, so each document gets its own fresh layers and never
        // shares them with another.
        t.Build(d);
        // Premenuj textové vrstvy podľa obsahu (riadky spojené medzerou)
        foreach (var l in d.Layers.Where(l => l.Kind == "text"))
        {
            // Newlines become spaces so a multi-line text still gives a one-line layer name.
            var oneLine = l.Text.Text.Replace("\n", " ");
            // Names longer than 24 characters are cut. A 30-character text keeps its first 24
            // characters plus "...", giving 27. Shorter texts are used whole, and an empty text
            // gives an empty name.
            l.Name = oneLine.Length > 24 ? oneLine[..24] + "..." : oneLine;
        }
        // Called once, after both Build and the renaming, so it follows every change made here.
        Editing.Touch(d);
        return d;
    }

    /// <summary>
    /// Linear search over All. Returns null when no Id matches and the first entry when Ids repeat.
    /// </summary>
    public static DocTemplate? Find(string id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// These strings must match the Category argument of the entries exactly. All three appear in
    /// All.
    /// </summary>
    public static readonly string[] Categories = { "Socialne siete", "Tlac", "E-shop" };

    /// <summary>
    /// Positions read as centres. For example, the 1080-wide posts place their main items at X 540,
    /// and the business card's 650-tall band sits at Y 325 so it covers the full height.
    /// </summary>
    public static readonly List<DocTemplate> All = new()
    {
        // ===== SOCIÁLNE SIETE =====
        new DocTemplate("ig-sale", "Instagram - akcia -30 %", "Socialne siete", 1080, 1080,
            "Vyrazny oznam zlavy: velke percento v kruhu, nadpis a termin.", d =>
        {
            Gradient(d, "#FF4D5E", "#FF8C42", 135);
            // A 560-pixel circle centred at 540 leaves 260 pixels free on each side of the 1080
            // canvas.
            var circ = Rect(d, 540, 470, 560, 560, "#FFFFFF", 0, null, 0, "ellipse");
            Shadow(circ, 40, 16, 0.3);
            Text(d, "-30 %", 540, 440, 200, "#FF4D5E", "anton");
            Text(d, "NA VSETKO", 540, 590, 58, "#1E1E28", "poppins-bold", "center", 0, 6);
            Text(d, "VIKENDOVY VYPREDAJ", 540, 110, 64, "#FFFFFF", "bebasneue", "center", 0, 4);
            Text(d, "piatok - nedela  |  www.vasobchod.sk", 540, 960, 38, "#FFFFFF");
        }),
        new DocTemplate("ig-quote", "Instagram - citat", "Socialne siete", 1080, 1080,
            "Citat na jemnom pozadi s velkymi uvodzovkami a menom autora.", d =>
        {
            Gradient(d, "#1E3A6E", "#0E1A33", 160);
            Text(d, "“", 540, 250, 320, "#FFD54A", "abrilfatface");
            // maxWidth 860 limits the quote's line width. 0 elsewhere means no limit is passed.
            Text(d, "Jednoduchost je najvyssi stupen sofistikovanosti.", 540, 560, 76, "#FFFFFF", "abrilfatface", "center", 860);
            Rect(d, 540, 800, 120, 6, "#FFD54A");
            Text(d, "Leonardo da Vinci", 540, 870, 44, "#C9D3E6");
        }),
        new DocTemplate("ig-new", "Instagram 4:5 - novinka", "Socialne siete", 1080, 1350,
            "Predstavenie noveho produktu: miesto na fotku, stitok NOVINKA a vyzva.", d =>
        {
            d.Background = "#F4F1EA";
            // This rounded rectangle is a placeholder. Its name tells the user where to put the
            // photo.
            var ph = Rect(d, 540, 560, 900, 820, "#DCD6CB", 36);
            ph.Name = "Sem vloz fotku (vrstva nad tymto)";
            Text(d, "Sem vloz fotku produktu", 540, 560, 44, "#8B8478");
            // Shadow is applied to the badge rectangle straight from Rect, before the badge text
            // is added at the same centre.
            Shadow(Rect(d, 250, 200, 300, 90, "#FF4D5E", 45), 20, 6, 0.3);
            Text(d, "NOVINKA", 250, 200, 46, "#FFFFFF", "poppins-bold", "center", 0, 4);
            Text(d, "Nazov produktu", 540, 1080, 84, "#1E1E28", "abrilfatface");
            Text(d, "Kratky popis v jednej vete - co zakaznik ziska.", 540, 1180, 38, "#5A5650", "poppins-bold", "center", 900);
            Text(d, "Objednaj na webe  >", 540, 1270, 36, "#FF4D5E");
        }),
        new DocTemplate("story", "Story / Reels - oznam", "Socialne siete", 1080, 1920,
            "Zvisly oznam na cely displej s velkym nadpisom a tlacidlom.", d =>
        {
            Gradient(d, "#C86BFF", "#4C8DFF", 170);
            // Null fill with a white stroke of 10 gives a hollow rounded frame.
            Rect(d, 540, 960, 900, 900, null, 60, "#FFFFFF", 10);
            Text(d, "DNES", 540, 300, 120, "#FFFFFF", "bebasneue", "center", 0, 12);
            Text(d, "Velke\notvorenie", 540, 900, 150, "#FFFFFF", "abrilfatface");
            Text(d, "od 10:00  |  Hlavna 12", 540, 1200, 52, "#FFFFFF");
            Shadow(Rect(d, 540, 1650, 620, 130, "#FFFFFF", 65), 30, 10, 0.3);
            Text(d, "Prides?", 540, 1650, 60, "#4C8DFF");
        }),
        new DocTemplate("yt-thumb", "YouTube nahlad", "Socialne siete", 1280, 720,
            "Vyrazny nahlad videa: velky nadpis so zltou, obrys, miesto na tvar vpravo.", d =>
        {
            Gradient(d, "#101418", "#2A3140", 0);
            // The placeholder is renamed in one expression, using the layer Rect returns.
            Rect(d, 960, 380, 560, 640, "#3A4252", 30).Name = "Sem vloz fotku (tvar / produkt)";
            var t = Text(d, "AKO NA TO\nZA 5 MINUT", 420, 330, 118, "#FFD54A", "anton", "left");
            // Overrides the X of 420 passed to Text. With left alignment the title is then
            // positioned from 380.
            t.X = 380;
            // The text stroke is set here because the Text helper exposes no stroke parameters.
            t.Text.StrokeWidth = 8; t.Text.StrokeColor = "#000000";
            Shadow(t, 18, 8, 0.6);
            Rect(d, 230, 590, 300, 80, "#FF4D5E", 12);
            Text(d, "NAVOD", 230, 590, 48, "#FFFFFF", "poppins-bold", "center", 0, 4);
        }),
        new DocTemplate("fb-cover", "Facebook titulka", "Socialne siete", 1640, 624,
            "Titulna fotka stranky - dolezity obsah v strede (profilova fotka prekryva vlavo dole).", d =>
        {
            Gradient(d, "#0E1A33", "#4C8DFF", 20);
            // Eight-digit colour values are passed to the shape fill as written, for the
            // decorative circles.
            Rect(d, 1300, 120, 520, 520, "#FFFFFF10", 0, null, 0, "ellipse");
            Rect(d, 1500, 520, 380, 380, "#FFFFFF10", 0, null, 0, "ellipse");
            Text(d, "Nazov firmy", 820, 250, 110, "#FFFFFF", "abrilfatface");
            Text(d, "Co robime - jednou vetou", 820, 370, 48, "#C9D3E6");
        }),
        new DocTemplate("linkedin", "LinkedIn banner", "Socialne siete", 1584, 396,
            "Uzky banner profilu s menom, pozicou a kontaktom.", d =>
        {
            Gradient(d, "#1E3A6E", "#00C2FF", 0);
            Text(d, "Meno Priezvisko  |  Pozicia", 1000, 170, 60, "#FFFFFF");
            Text(d, "www.vasweb.sk   -   meno@vasweb.sk", 1000, 250, 34, "#DDEBFF");
        }),

        // ===== TLAČ =====
        new DocTemplate("poster-a4", "Plagat A4 - podujatie", "Tlac", 2480, 3508,
            "Plagat na podujatie pri 300 dpi: velky nadpis, datum v bloku, program a kontakt.", d =>
        {
            Gradient(d, "#101418", "#1E3A6E", 180);
            Rect(d, 2100, 500, 1400, 1400, "#FF4D5E30", 0, null, 0, "ellipse");
            Rect(d, 400, 2900, 1100, 1100, "#FFD54A20", 0, null, 0, "ellipse");
            Text(d, "LETNY\nKONCERT", 1240, 1100, 420, "#FFFFFF", "anton", "center", 0, 10);
            Rect(d, 1240, 1900, 1500, 260, "#FFD54A", 30);
            Text(d, "SOBOTA 12. 7.  |  19:00", 1240, 1900, 130, "#101418", "poppins-bold");
            // maxWidth 2100 keeps the two programme lines inside the 2480-wide page.
            Text(d, "Namestie mieru  -  vstup zdarma\nKapela A  -  Kapela B  -  DJ C", 1240, 2450, 110, "#C9D3E6", "poppins-bold", "center", 2100);
            Text(d, "www.podujatie.sk", 1240, 3250, 90, "#FFD54A");
        }),
        new DocTemplate("invite-a5", "Pozvanka A5", "Tlac", 1748, 2480,
            "Elegantna pozvanka (oslava, svadba) s ramcekom a miestom pre udaje.", d =>
        {
            d.Background = "#FBF7F0";
            // Two concentric outline frames share one centre. The inner one is 60 pixels smaller
            // in each dimension, so 30 pixels inset on every side.
            Rect(d, 874, 1240, 1560, 2290, null, 0, "#C8A45A", 8);
            Rect(d, 874, 1240, 1500, 2230, null, 0, "#C8A45A", 3);
            Text(d, "Pozyvame vas", 874, 520, 100, "#8B6F3A", "caveat");
            Text(d, "Jana & Peter", 874, 900, 210, "#3A2E1E", "pacifico");
            Rect(d, 874, 1150, 500, 4, "#C8A45A");
            Text(d, "sobota 20. septembra 2026\no 15:00", 874, 1420, 90, "#3A2E1E", "abrilfatface");
            Text(d, "Kastiel Nova Ves, Hlavna 1", 874, 1750, 70, "#5A4A35");
            Text(d, "Potvrdte ucast do 1. 9. na 0900 000 000", 874, 2150, 56, "#8B6F3A");
        }),
        new DocTemplate("card", "Vizitka 85 x 55 mm", "Tlac", 1004, 650,
            "Vizitka pri 300 dpi (85 x 55 mm) - meno, pozicia, kontakt a farebny pas.", d =>
        {
            d.Background = "#FFFFFF";
            // Width 160 centred at X 80 spans 0 to 160, so the band starts flush with the left
            // edge.
            Rect(d, 80, 325, 160, 650, "#1E3A6E");               // farebný pás
            Rect(d, 80, 100, 90, 90, "#FFD54A", 0, null, 0, "ellipse");
            Text(d, "Meno Priezvisko", 580, 220, 64, "#1E1E28");
            Text(d, "Pozicia / firma", 580, 300, 38, "#4C8DFF");
            Rect(d, 580, 360, 460, 3, "#DADDE5");
            Text(d, "+421 900 000 000\nmeno@firma.sk\nwww.firma.sk", 580, 480, 34, "#5A5A66");
        }),
        new DocTemplate("diploma", "Diplom A4 na sirku", "Tlac", 3508, 2480,
            "Diplom / certifikat s dvojitym ramom, pecatou a miestom na podpis.", d =>
        {
            d.Background = "#FFFDF7";
            // The outer frame is 3300 x 2270 with stroke 24. The inner frame is 120 pixels smaller
            // each way, so 60 pixels inset.
            Rect(d, 1754, 1240, 3300, 2270, null, 0, "#1E3A6E", 24);
            Rect(d, 1754, 1240, 3180, 2150, null, 0, "#C8A45A", 8);
            Text(d, "DIPLOM", 1754, 520, 300, "#1E3A6E", "abrilfatface", "center", 0, 30);
            Text(d, "udeleny", 1754, 800, 110, "#8B6F3A", "caveat");
            Text(d, "Meno Priezvisko", 1754, 1080, 230, "#1E1E28", "pacifico");
            Text(d, "za vynikajuce vysledky v sutazi ...", 1754, 1400, 100, "#3A3A48");
            // The signature and date lines are each 900 wide, centred at 900 and 2600, symmetric
            // about the 1754 page centre.
            Rect(d, 900, 1950, 900, 5, "#3A3A48");
            Text(d, "podpis", 900, 2040, 60, "#8B8B99");
            Rect(d, 2600, 1950, 900, 5, "#3A3A48");
            Text(d, "datum", 2600, 2040, 60, "#8B8B99");
            // Pečať
            var seal = Rect(d, 1754, 1880, 360, 360, "#C8A45A", 0, null, 0, "star");
            // Star points and inner ratio are set on the returned layer because Rect has no
            // parameters for them.
            seal.Shape.Points = 24; seal.Shape.Inner = 0.86;
            Text(d, "1.", 1754, 1880, 150, "#FFFFFF", "abrilfatface");
        }),
        new DocTemplate("flyer-a5", "Letak A5 - sluzby", "Tlac", 1748, 2480,
            "Letak so zoznamom sluzieb, cenou a kontaktom.", d =>
        {
            d.Background = "#FFFFFF";
            Rect(d, 874, 360, 1748, 720, "#3ED598");
            Text(d, "Upratovanie\nbez starosti", 874, 360, 150, "#FFFFFF", "abrilfatface");
            // Left alignment with maxWidth 1300 keeps the bullet lines aligned inside the page.
            Text(d, "+  Domacnosti a byty\n+  Kancelarie\n+  Okna a terasy\n+  Po rekonstrukcii", 874, 1250, 100, "#1E1E28", "poppins-bold", "left", 1300);
            // Radius 120 is half the 240 height, which rounds the ends fully into a pill. The same
            // rule gives radius 45 for height 90 and 70 for height 140.
            Rect(d, 874, 1880, 1000, 240, "#FFD54A", 120);
            Text(d, "od 15 EUR / hod", 874, 1880, 110, "#1E1E28", "poppins-bold");
            Text(d, "0900 000 000  |  www.firma.sk", 874, 2300, 80, "#3ED598", "poppins-bold");
        }),

        // ===== E-SHOP =====
        new DocTemplate("product-white", "Produkt na bielom pozadi", "E-shop", 2000, 2000,
            "Stvorec 2000 px pre e-shop / Google Merchant: biele pozadie, tien pod produktom, stitok.", d =>
        {
            d.Background = "#FFFFFF";
            var sh = Rect(d, 1000, 1640, 1100, 120, "#00000030", 0, null, 0, "ellipse");
            // The blur effect is appended to the ellipse's Effects list, which softens it into a
            // drop shadow under the product.
            sh.Name = "Tien pod produktom"; sh.Effects.Add(new Effect { Kind = "blur", Amount = 0.35 });
            var ph = Rect(d, 1000, 980, 1300, 1300, "#F2F2F5", 40);
            ph.Name = "Sem vloz fotku produktu (bez pozadia)";
            Text(d, "Sem vloz fotku produktu\n(Vyber -> Predmet -> odstranit pozadie)", 1000, 980, 60, "#8B8B99", "poppins-bold");
            Rect(d, 330, 250, 420, 140, "#FF4D5E", 70);
            Text(d, "-20 %", 330, 250, 90, "#FFFFFF", "poppins-bold");
        }),
        new DocTemplate("banner-sale", "Banner zlavy na web", "E-shop", 1920, 600,
            "Siroky banner na uvod e-shopu: zlava, kod a tlacidlo.", d =>
        {
            Gradient(d, "#1E1E28", "#3A2E60", 0);
            Rect(d, 1600, 300, 900, 900, "#C86BFF30", 0, null, 0, "ellipse");
            Text(d, "ZIMNY VYPREDAJ", 640, 200, 110, "#FFFFFF", "anton", "center", 0, 6);
            Text(d, "az -50 % na vybrane produkty", 640, 330, 56, "#DCCBFF");
            // Outline-only pill: no fill, and radius 50 equal to half its 100 height.
            Rect(d, 520, 460, 520, 100, null, 50, "#FFD54A", 5);
            Text(d, "KOD: ZIMA50", 520, 460, 50, "#FFD54A", "poppins-bold", "center", 0, 3);
            // The button rectangle is shadowed before its label is added at the same centre, 1560,
            // 300.
            Shadow(Rect(d, 1560, 300, 380, 120, "#FFD54A", 60), 24, 8, 0.4);
            Text(d, "Nakupit", 1560, 300, 60, "#1E1E28");
        }),
    };
}

/// <summary>Definícia šablóny dokumentu (galéria "Z šablóny").</summary>
public record DocTemplate(string Id, string Name, string Category, int Width, int Height, string Description, Action<Document> Build);
