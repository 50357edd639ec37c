/*
 * Builds a fixed catalogue of printable models, each a template whose Build delegate returns a
 * list of named parts with their own mesh, material name and optional colour. Every Build composes
 * meshes from the private helpers below (cylinders, cones, spheres, tori, boxes, point lists),
 * from Shapes (LoftX, LoftZ, Lathe, Plate, Moved, Merge) and, in a few templates, from Csg
 * subtraction. Templates with Params read their numeric values through G, falling back to built-in
 * defaults. The keychain also takes a text dictionary and a context whose optional TextBuilder
 * supplies the lettering mesh. Lookup by id goes through Find.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static ThreeDCore.Core.Shapes;

namespace ThreeDCore.Core;

/// <summary>Kniznica sablon modelov. Kazda sablona vracia pomenovane casti (kazda = jedna farba pri multi-color tlaci). Rozmery v mm, ~60-120 mm. Sablony s parametrami citaju hodnoty z predaneho slovnika.</summary>
public static class ModelTemplates
{
    /// <summary>
    /// Category labels; each template's Category uses one of these exact strings.
    /// </summary>
    public static readonly string[] Categories = { "Vozidla", "Postavy a zvierata", "Stavby a priroda", "Predmety", "Funkcne diely" };

    /// <summary>
    /// Ordered template list; Find returns the first entry whose Id matches, so any later template
    /// with a repeated Id would never be returned.
    /// </summary>
    public static readonly List<ModelTemplate> All = new()
    {
        new() { Id = "airplane", Name = "Dopravne lietadlo", Category = "Vozidla", Description = "Trup (loft), sipove kridla, chvostove plochy a dva motory. ~120 mm.",
            Build = (_, _, _) => {
                // Six lofted sections along x from -60 to 58; the last has zero size, so the nose
                // closes to a point.
                var fuselage = LoftX(new[] { new Section(-60, 5, 7, 0, 15), new Section(-45, 11, 13, 0, 12), new Section(-10, 14, 16, 0, 10), new Section(35, 13.5f, 15, 0, 10), new Section(52, 8, 10, 0, 10), new Section(58, 0, 0, 0, 9.5f) }, 32, false);
                // Wing outline as four x,y points, (12,0) and (-10,0) at the root and the tip
                // points at y = 58, given a 2.2 mm thickness.
                var wing = Plate(P(12, 0, -10, 0, -26, 58, -18, 58), 2.2f);
                // Turning the wing 180 about x flips its outline to negative y, giving the other
                // wing without a second point list.
                var wingMirrored = Moved(wing, 0, 0, 0, 180, 0, 0);
                // The two wings are offset 5 mm to either side of the centre line and raised 7 mm.
                var wings = Merge(Moved(wing, 0, 5, 7), Moved(wingMirrored, 0, -5, 7));
                var stabilizer = Plate(P(-44, 0, -54, 0, -60, 20, -55, 20), 1.6f);
                var stabilizerMirrored = Moved(stabilizer, 0, 0, 0, 180, 0, 0);
                // The fin is drawn in the x,z plane so it stands upright, while the stabilisers
                // lie flat in x,y.
                var fin = Plate(P(-42, 0, -60, 0, -62, 22, -55, 22), 1.6f, "xz");
                var tail = Merge(Moved(stabilizer, 0, 3, 15), Moved(stabilizerMirrored, 0, -3, 15), Moved(fin, 0, 0, 16));
                // Two engine rods 14 mm long, centred at x = 4 and at y = +22 and -22.
                var engines = Merge(CylX(3.6f, 14, 4, 22, 4), CylX(3.6f, 14, 4, -22, 4));
                // Each part carries a name, mesh, material, colour (null where the material alone
                // is used) and two integers; the body passes -1 as the second integer and the
                // other parts 0.
                return new() {
                    new("Trup", fuselage, "plastic", "#F2F4F7", 1, -1),
                    new("Kridla", wings, "brushed", "#B8BEC6", 2, 0),
                    new("Chvost", tail, "plastic", "#2E6BD6", 3, 0),
                    new("Motory", engines, "metal", null, 2, 0),
                };
            } },

        new() { Id = "jet", Name = "Stihacka", Category = "Vozidla", Description = "Delta kridlo, dvojite smerovky, kabina zo skla. ~100 mm.",
            Build = (_, _, _) => {
                // Five sections from -48 to 52; the final zero-size section closes the nose.
                var fuselage = LoftX(new[] { new Section(-48, 10, 8, 0, 7), new Section(-20, 12, 9, 0, 7), new Section(20, 9, 8, 0, 7), new Section(45, 3, 3, 0, 7), new Section(52, 0, 0, 0, 7) }, 32, false);
                var wing = Plate(P(18, 0, -46, 0, -46, 38, -34, 38), 1.8f);
                var wingMirrored = Moved(wing, 0, 0, 0, 180, 0, 0);
                var wings = Merge(Moved(wing, 0, 4, 5.5f), Moved(wingMirrored, 0, -4, 5.5f));
                var fin = Plate(P(-30, 0, -46, 0, -48, 18, -42, 18), 1.4f, "xz");
                // The one fin is copied twice, moved to y = +6 and -6 and tilted -12 and +12
                // degrees so the pair leans apart.
                var fins = Merge(Moved(fin, 0, 6, 9, -12, 0, 0), Moved(fin, 0, -6, 9, 12, 0, 0));
                // The canopy loft starts and ends with zero-size sections, so it is closed at both
                // ends.
                var canopy = LoftX(new[] { new Section(8, 0, 0, 0, 10), new Section(14, 5, 5, 0, 10.5f), new Section(26, 5.5f, 5, 0, 10.5f), new Section(34, 0, 0, 0, 10) }, 32, false);
                return new() {
                    new("Trup", fuselage, "matte", "#6F7B8A", 1, -1),
                    new("Kridla", wings, "matte", "#5E6975", 1, 0),
                    new("Smerovky", fins, "matte", "#5E6975", 1, 0),
                    new("Kabina", canopy, "glass", "#8FD0FF", 3, 0),
                };
            } },

        new() { Id = "helicopter", Name = "Vrtulnik", Category = "Vozidla", Description = "Kabina, chvostovy nosnik, hlavny a chvostovy rotor, liziny. Rotor je samostatna cast - da sa animovat. ~110 mm.",
            Build = (_, _, _) => {
                // Cabin loft whose last section at x = 26 has zero size, closing the nose.
                var cabin = LoftX(new[] { new Section(-18, 10, 12, 0, 16), new Section(-8, 20, 24, 0, 18), new Section(10, 20, 22, 0, 18), new Section(22, 10, 12, 0, 16), new Section(26, 0, 0, 0, 16) }, 32, false);
                // The boom runs from x = -62 back into the cabin at x = -16; the tail rotor pivot
                // uses the same x = -62.
                var boom = LoftX(new[] { new Section(-62, 3, 4, 0, 22), new Section(-16, 6, 7, 0, 20) }, 32, false);
                var fin = Plate(P(-56, 0, -64, 0, -66, 16, -60, 16), 1.4f, "xz");
                // Two skid rods at y = +9 and -9, plus four struts at x = -8 and x = 10 on each
                // side.
                var skids = Merge(CylX(1.4f, 44, 2, 9, 2), CylX(1.4f, 44, 2, -9, 2),
                    Moved(Cyl(1, 8), -8, 9, 2), Moved(Cyl(1, 8), 10, 9, 2), Moved(Cyl(1, 8), -8, -9, 2), Moved(Cyl(1, 8), 10, -9, 2));
                // Mast placed at z = 29 with height 6; 29 + 6 = 35, the pivot height given to the
                // main rotor.
                var mast = Cyl(1.6f, 6);
                // Two crossed 110 mm blades and a hub, modelled at the origin so the pivot vector
                // positions and turns them.
                var mainRotor = Merge(Box(110, 4, 0.8f), Box(4, 110, 0.8f), Cyl(3, 2));
                // The tail rotor is built flat and then turned 90 degrees about x when added as a
                // part.
                var tailRotor = Merge(Box(16, 0.8f, 2.4f), Box(0.8f, 16, 2.4f));
                return new() {
                    new("Kabina", Merge(cabin, boom, Moved(fin, 0, 0, 22)), "plastic", "#E0463A", 1, -1),
                    new("Liziny", skids, "metal", null, 2, 0),
                    new("Stoziar", mast, "metal", null, 2, 0, V(0, 0, 29)),
                    new("Hlavny rotor", mainRotor, "matte", "#2A2A2E", 2, 0, V(0, 0, 35)),
                    new("Chvostovy rotor", Moved(tailRotor, 0, 0, 0, 90, 0, 0), "matte", "#2A2A2E", 2, 0, V(-62, 2.5f, 26)),
                };
            } },

        new() { Id = "sailboat", Name = "Plachetnica", Category = "Vozidla", Description = "Dreveny trup s palubou (loft oreza rovinou), kyl, stoziar, hlavna plachta a kosatka. ~110 mm.",
            Build = (_, _, _) => {
                // Unlike the aircraft lofts, the hull loft passes true as the final argument.
                var hull = LoftX(new[] { new Section(-50, 26, 26, 0, 18), new Section(-30, 34, 36, 0, 18), new Section(10, 32, 34, 0, 18), new Section(40, 18, 26, 0, 18), new Section(52, 4, 12, 0, 18), new Section(55, 0, 0, 0, 18) }, 32, true);
                var keel = Plate(P(-12, 2, 12, 2, 6, -10, -8, -10), 2.4f, "xz");
                // A 88 mm mast raised to z = 17 at x = 5.
                var mast = Moved(Cyl(1.5f, 88), 5, 0, 17);
                // Triangular sails drawn in the x,z plane; the mainsail runs from the mast at x =
                // 3 back to x = -36, the jib forward to x = 46.
                var mainsail = Plate(P(3, 22, 3, 100, -36, 24), 0.8f, "xz");
                var jib = Plate(P(7, 24, 7, 86, 46, 21), 0.8f, "xz");
                // Both sails are shifted 1.2 mm in y when added as parts.
                return new() {
                    new("Trup", hull, "wood", null, 1, -1),
                    new("Kyl", Moved(keel, 0, 0, 0), "matte", "#2A2A2E", 2, 0),
                    new("Stoziar", mast, "wood", "#7A5230", 1, 0),
                    new("Plachta", Moved(mainsail, 0, 1.2f, 0), "matte", "#F4F1EA", 3, 0),
                    new("Kosatka", Moved(jib, 0, 1.2f, 0), "matte", "#F4F1EA", 3, 0),
                };
            } },

        new() { Id = "motorboat", Name = "Motorovy clun", Category = "Vozidla", Description = "Trup, kabina so sklom a zabradlie. ~90 mm.",
            Build = (_, _, _) => {
                // Like the sailboat, the hull loft passes true; all sections share height 13 and
                // the last has zero size.
                var hull = LoftX(new[] { new Section(-42, 30, 24, 0, 13), new Section(-10, 34, 26, 0, 13), new Section(25, 26, 22, 0, 13), new Section(42, 6, 12, 0, 13), new Section(46, 0, 0, 0, 13) }, 32, true);
                // Box with bevel 2 gives a rounded cabin; bevel 0 would use a plain box.
                var cabin = Moved(Box(30, 24, 12, 2), -8, 0, 12.5f);
                var windshield = Moved(Box(4, 22, 8, 1), 8, 0, 14);
                // Two 60 mm rails centred at x = -8, at y = +15 and -15, height 18.
                var railing = Merge(CylX(0.8f, 60, -8, 15, 18), CylX(0.8f, 60, -8, -15, 18));
                return new() {
                    new("Trup", hull, "plastic", "#F2F4F7", 1, -1),
                    new("Kabina", cabin, "plastic", "#2E6BD6", 2, 0),
                    new("Sklo", windshield, "glass", null, 3, 0),
                    new("Zabradlie", railing, "chrome", null, 2, 0),
                };
            } },

        new() { Id = "submarine", Name = "Ponorka", Category = "Vozidla", Description = "Cigarovy trup, veza, periskop, lodna skrutka. ~110 mm.",
            Build = (_, _, _) => {
                // The loft starts and ends with zero-size sections at x = -55 and 55, so both ends
                // of the hull close.
                var hull = LoftX(new[] { new Section(-55, 0, 0, 0, 12), new Section(-48, 10, 10, 0, 12), new Section(-30, 22, 22, 0, 12), new Section(30, 22, 22, 0, 12), new Section(48, 14, 14, 0, 12), new Section(55, 0, 0, 0, 12) }, 32, false);
                var sail = Moved(Box(18, 8, 12, 3), 8, 0, 20);
                var periscope = Moved(Cyl(0.9f, 10), 12, 0, 31);
                // Two crossed blades plus a short hub rod, built at the origin and placed by the
                // pivot at x = -57, 2 mm behind the hull's end.
                var propeller = Merge(Box(1.4f, 14, 3), Box(1.4f, 3, 14), CylX(1.5f, 6, 0, 0, 0));
                return new() {
                    new("Trup", hull, "metal", "#48525E", 1, -1),
                    new("Veza", Merge(sail, periscope), "metal", "#3A424C", 1, 0),
                    new("Skrutka", propeller, "gold", null, 2, 0, V(-57, 0, 12)),
                };
            } },

        new() { Id = "car", Name = "Auto", Category = "Vozidla", Description = "Karoseria so zaoblenim, kabina so sklom, styri kolesa (samostatne casti). ~85 mm.",
            Build = (_, _, _) => {
                // Rounded body box, bevel 4, raised 5 mm.
                var carBody = Moved(Box(84, 34, 14, 4), 0, 0, 5, 0, 0, 0);
                var canopy = Moved(Box(42, 30, 13, 5), -6, 0, 17, 0, 0, 0);
                var parts = new List<TemplatePart> { new("Karoseria", carBody, "plastic", "#D7263D", 1, -1), new("Kabina", canopy, "glass", "#9FD8FF", 3, 0) };
                // One wheel part per (x, y) pair; each wheel mesh is the same and only its pivot
                // differs, so all four share the name Koleso.
                foreach (var (wx, wy) in new[] { (26f, 17f), (26f, -17f), (-26f, 17f), (-26f, -17f) })
                    parts.Add(new("Koleso", Merge(Moved(Cyl(9, 7), 0, 3.5f, 0, 90, 0, 0), Moved(Cyl(4.5f, 7.6f, 32), 0, 3.8f, 0, 90, 0, 0)), "rubber", null, 2, 0, V(wx, wy, 9)));
                // Two lamp boxes at x = 42, half of the 84 mm body length, so they sit at the
                // front face.
                parts.Add(new("Svetla", Merge(Moved(Box(2, 6, 3), 42, 11, 11, 0, 0, 0), Moved(Box(2, 6, 3), 42, -11, 11, 0, 0, 0)), "neon", "#FFF4B0", 4, 0));
                return parts;
            } },

        new() { Id = "rocket", Name = "Raketa", Category = "Vozidla", Description = "Rotacny trup s ogivalnou spickou, tri stabilizatory, tryska. ~120 mm.",
            Build = (_, _, _) => {
                // One fin outline in the x,z plane; the three copies below are rotated about z.
                var fin = Plate(P(0, 0, 14, 0, 14, 6, 0, 30), 1.6f, "xz");
                // The rocket body comes from a Lathe profile of (radius, height) points; the last
                // point at radius 0 closes the tip at 116 mm.
                return new() {
                    new("Trup", Lathe(new Vector2[] {
                        new(9, 8), new(10, 12), new(10, 82), new(9, 94), new(6.5f, 104), new(3, 112), new(0, 116) }, 48), "plastic", "#F2F4F7", 1, -1),
                    new("Tryska", Lathe(new Vector2[] { new(7.5f, 0), new(5.5f, 5), new(6.5f, 9), new(0, 9) }, 48), "metal", null, 2, 0),
                    new("Stabilizatory", Merge(
                        Moved(fin, 8, 0, 6),
                        Moved(Moved(fin, 8, 0, 6), 0, 0, 0, 0, 0, 120),
                        Moved(Moved(fin, 8, 0, 6), 0, 0, 0, 0, 0, 240)),
                        "plastic", "#D7263D", 4, 0),
                    new("Okno", Moved(Cyl(3.5f, 2, 32), 0, 9.2f, 70, -90, 0, 0), "glass", "#6EC6FF", 3, 0),
                };
            } },

        new() { Id = "locomotive", Name = "Parna lokomotiva", Category = "Vozidla", Description = "Kotol, kabina, komin, sest kolies. ~100 mm.",
            Build = (_, _, _) => {
                // Flat frame plate, bevel 0, raised to z = 10.
                var frame = Moved(Box(96, 26, 5, 0), 0, 0, 10);
                // Boiler rod 58 mm long centred at x = 14, axis at z = 26.
                var boiler = CylX(11, 58, 14, 0, 26);
                var cab = Moved(Box(28, 28, 30, 2), -34, 0, 15);
                var roof = Moved(Box(34, 32, 3, 1), -34, 0, 45);
                var chimney = Moved(Cone(4, 6.5f, 14, 32), 34, 0, 34);
                var dome = Moved(Sph(5, 32), 12, 0, 33);
                var parts = new List<TemplatePart> {
                    new("Ram", frame, "metal", "#2A2A2E", 1, -1),
                    new("Kotol", Merge(boiler, dome, chimney), "plastic", "#1E5A3A", 2, 0),
                    new("Kabina", Merge(cab, roof), "plastic", "#8B1E1E", 3, 0),
                };
                // Nested loops give six wheels: three x positions times two sides, each added as
                // its own part named Koleso.
                foreach (var x in new[] { -30f, 0f, 30f }) foreach (var y in new[] { 14f, -14f })
                    parts.Add(new("Koleso", Moved(Cyl(9, 4), 0, 2, 0, 90, 0, 0), "metal", "#B8BEC6", 1, 0, V(x, y, 9)));
                return parts;
            } },

        new() { Id = "figure", Name = "Postavicka s klbmi", Category = "Postavy a zvierata", Description = "Hlava, trup, ruky a nohy su samostatne casti s klbmi v ramenach a bokoch - v Animacii ich otacaj a zapisuj kluce (mavanie, chodza). ~80 mm.",
            Build = (_, _, _) => new() {
                new("Trup", LoftZ(new[] { new Section(32, 15, 10, 0, 0), new Section(40, 17, 10.5f, 0, 0), new Section(50, 21, 11, 0, 0), new Section(56, 20, 10, 0, 0), new Section(59, 8, 7, 0, 0) }), "plastic", "#2E6BD6", 2, -1),
                new("Hlava", Merge(Moved(Sph(8.5f, 32), 0, 0, 1), Moved(Sph(1.3f, 12), 3.2f, -7.4f, 10), Moved(Sph(1.3f, 12), -3.2f, -7.4f, 10)), "matte", "#F2C9A0", 1, 0,
                    V(0, 0, 60)),
                new("Prava ruka", Arm(), "matte", "#F2C9A0", 1, 0, V(12.5f, 0, 55)),
                new("Lava ruka", Arm(), "matte", "#F2C9A0", 1, 0, V(-12.5f, 0, 55)),
                new("Prava noha", Leg(), "matte", "#2A2A2E", 3, 0, V(4.8f, 0, 34)),
                new("Lava noha", Leg(), "matte", "#2A2A2E", 3, 0, V(-4.8f, 0, 34)),
            } },

        new() { Id = "robot", Name = "Robot", Category = "Postavy a zvierata", Description = "Hranaty robot s anténou a svietiacimi ocami; ruky a hlava sa daju animovat. ~85 mm.",
            Build = (_, _, _) => new() {
                new("Telo", Merge(Moved(Box(30, 20, 30, 3), 0, 0, 24), Moved(Box(10, 14, 22, 2), 8, 0, 0), Moved(Box(10, 14, 22, 2), -8, 0, 0)), "brushed", "#AEB6C0", 1, -1),
                new("Hlava", Merge(Moved(Box(22, 18, 16, 3), 0, 0, 2), Moved(Cyl(0.9f, 8, 32), 0, 0, 18), Moved(Sph(2.2f, 16), 0, 0, 26)), "chrome", null, 1, 0, V(0, 0, 55)),
                new("Oci", Merge(Moved(Sph(2.4f, 16), 5, -8.6f, 10), Moved(Sph(2.4f, 16), -5, -8.6f, 10)), "neon", "#2EE6FF", 3, 1),
                new("Prava ruka", RobotArm(), "metal", "#8C96A2", 2, 0, V(19, 0, 50)),
                new("Lava ruka", RobotArm(), "metal", "#8C96A2", 2, 0, V(-19, 0, 50)),
            } },

        new() { Id = "snowman", Name = "Snehuliak", Category = "Postavy a zvierata", Description = "Tri gule, mrkva, klobuk a gombiky. ~75 mm.",
            Build = (_, _, _) => new() {
                new("Snehuliak", Merge(Moved(Sph(16, 32), 0, 0, 0), Moved(Sph(12, 32), 0, 0, 24), Moved(Sph(9, 32), 0, 0, 42)), "matte", "#F8FAFC", 1, -1),
                new("Mrkva", Moved(Cone(2.2f, 0.2f, 9, 16), 0, -8, 42, 90, 0, 0), "matte", "#FF7A1A", 2, 0),
                new("Klobuk", Merge(Moved(Cyl(9, 1.5f, 32), 0, 0, 49), Moved(Cyl(6, 10, 32), 0, 0, 50)), "matte", "#1C1C22", 3, 0),
                new("Gombiky", Merge(Moved(Sph(1.4f, 12), 0, -11.4f, 22), Moved(Sph(1.4f, 12), 0, -11.4f, 28),
                    Moved(Sph(1.3f, 12), 3.2f, -7.8f, 45), Moved(Sph(1.3f, 12), -3.2f, -7.8f, 45)), "matte", "#1C1C22", 3, 0),
            } },

        new() { Id = "cat", Name = "Macka", Category = "Postavy a zvierata", Description = "Sediaca macka: telo, hlava s usami, chvost. ~70 mm.",
            Build = (_, _, _) => new() {
                new("Telo", Merge(LoftZ(new[] { new Section(0, 26, 30, 0, 2), new Section(12, 28, 30, 0, 2), new Section(28, 20, 18, 0, 0), new Section(38, 12, 12, 0, -2) }), Moved(Cyl(2.6f, 30, 32), 0, 16, 2, -70, 0, 0), Moved(Sph(2.6f, 16), 0, 44, 12)), "matte", "#E08A3C", 1, -1),
                new("Hlava", Merge(Moved(Sph(11, 32), 0, 0, 0), Moved(Cone(4, 0.3f, 8, 4), 6, 0, 8, 0, -15, 0), Moved(Cone(4, 0.3f, 8, 4), -6, 0, 8, 0, 15, 0)), "matte", "#E08A3C", 1, 0,
                    V(0, -4, 44)),
                new("Oci", Merge(Moved(Sph(1.8f, 12), 3.8f, -9.4f, 2), Moved(Sph(1.8f, 12), -3.8f, -9.4f, 2)), "neon", "#8CFF6A", 3, 1),
            } },

        new() { Id = "fish", Name = "Ryba", Category = "Postavy a zvierata", Description = "Telo (loft), chvostova a chrbtova plutva, oci. Plava na podstavci. ~90 mm.",
            Build = (_, _, _) => {
                // Body sections all centred at height 30, the same height used for tail and fin
                // below.
                var body = LoftX(new[] { new Section(-30, 2, 4, 0, 30), new Section(-20, 8, 14, 0, 30), new Section(0, 14, 24, 0, 30), new Section(18, 11, 18, 0, 30), new Section(28, 4, 8, 0, 30), new Section(31, 0, 0, 0, 30) }, 32, false);
                // Forked tail outline running back to x = -44, with tips at +12 and -12.
                var tail = Plate(P(-26, 0, -44, 12, -40, 0, -44, -12), 2, "xz");
                var fin = Plate(P(-10, 0, 10, 0, 0, 10, -12, 8), 1.4f, "xz");
                // One eye at y = 5; the copy moved by -10 lands at y = -5, the mirror position.
                var eye = Moved(Sph(2, 12), 20, 5, 33);
                // A base disc of radius 20 and a 22 mm post starting at z = 3.
                var mount = Merge(Moved(Cyl(20, 3, 32), 0, 0, 0), Moved(Cyl(1.6f, 22, 32), 0, 0, 3));
                return new() {
                    new("Podstavec", mount, "wood", null, 1, -1),
                    new("Telo", Merge(body, Moved(tail, 0, 0, 30), Moved(fin, 0, 0, 41)), "plastic", "#FF8A1E", 2, 0),
                    new("Oci", Merge(eye, Moved(eye, 0, -10, 0)), "matte", "#1C1C22", 3, 1),
                };
            } },

        new() { Id = "house", Name = "Domcek", Category = "Stavby a priroda", Description = "Steny s oknami a dverami (vyrezane booleovsky), sedlova strecha, komin. ~80 mm.",
            Build = (_, _, _) => {
                // Solid wall block; the openings are cut with Csg.Subtract rather than modelled.
                var walls = Box(70, 50, 40);
                // Each tuple gives a window's x, z, width and height; the cutter is 10 mm deep and
                // placed at y = -25, the front face of the 50 mm deep block.
                foreach (var (wx, wz, ww, wh) in new[] { (-18f, 30f, 14f, 12f), (18f, 30f, 14f, 12f) })
                    walls = Csg.Subtract(walls, Moved(Box(ww, 10, wh), wx, -25, wz - 6)).FixTJunctions(0.001f);
                // The door cutter starts at z = -1, below the wall base, so the opening reaches
                // the bottom edge.
                walls = Csg.Subtract(walls, Moved(Box(14, 10, 24), 0, -25, -1)).FixTJunctions(0.001f);
                // A triangular profile 80 mm wide and 28 mm tall, extruded 58 mm and lifted onto
                // the 40 mm walls.
                var roof = Moved(Plate(P(-40, 0, 40, 0, 0, 28), 58, "xz"), 0, 0, 40);
                var chimney = Moved(Box(8, 8, 18), 20, 8, 50);
                // Glass panes are 13 by 11, 1 mm less than the 14 by 12 openings in each
                // direction, and set at y = -24.
                var windows = Merge(Moved(Box(13, 2, 11), -18, -24, 24.5f), Moved(Box(13, 2, 11), 18, -24, 24.5f));
                var door = Moved(Box(13, 2, 23), 0, -24, 0);
                return new() {
                    new("Steny", walls, "bricks", "#B5512F", 1, -1),
                    new("Strecha", roof, "matte", "#5B3A29", 2, 0),
                    new("Komin", chimney, "bricks", "#8A3A22", 1, 0),
                    new("Okna", windows, "glass", "#9FD8FF", 3, 0),
                    new("Dvere", door, "wood", null, 2, 0),
                };
            } },

        new() { Id = "tower", Name = "Hradna veza", Category = "Stavby a priroda", Description = "Valcova veza s cimburim, oknami a kuzelovou strechou s vlajkou. ~110 mm.",
            Build = (_, _, _) => {
                // A 70 mm cylinder of radius 20 from which three window slots are subtracted.
                var tower = Cyl(20, 70, 48);
                for (int i = 0; i < 3; i++)
                    tower = Csg.Subtract(tower, Moved(Box(4, 12, 10), MathF.Cos(i * 2.1f) * 20, MathF.Sin(i * 2.1f) * 20, 28 + i * 14, 0, 0, i * 120)).FixTJunctions(0.001f);
                // A wider ring (radius 23, height 6) at the top of the 70 mm tower.
                var crown = Moved(Cyl(23, 6, 48), 0, 0, 70);
                for (int i = 0; i < 12; i++)
                {
                    // Twelve merlons every pi/6 radians; the Moved rotation below uses the same
                    // angle in degrees, i * 30.
                    float a = i * MathF.PI / 6;
                    crown = Merge(crown, Moved(Box(6, 6, 6), MathF.Cos(a) * 20, MathF.Sin(a) * 20, 76, 0, 0, i * 30));
                }
                // Cone from radius 18 to 0, 28 mm tall from z = 76, so its tip reaches 104.
                var roof = Moved(Cone(18, 0, 28, 48), 0, 0, 76);
                // Flagpole from z = 103 and a small triangular flag at 112 offset 0.5 in x.
                var flag = Merge(Moved(Cyl(0.8f, 16, 32), 0, 0, 103), Moved(Plate(P(0, 0, 12, 3, 0, 6), 0.6f, "xz"), 0.5f, 0, 112));
                return new() { new("Veza", Merge(tower, crown), "marble", "#CFC8BC", 1, -1), new("Strecha", roof, "matte", "#2E4A9E", 2, 0), new("Vlajka", flag, "plastic", "#D7263D", 4, 0) };
            } },

        new() { Id = "tree", Name = "Listnaty strom", Category = "Stavby a priroda", Description = "Kmen s konarmi a tri gule koruny. ~90 mm.",
            Build = (_, _, _) => new() {
                new("Kmen", Merge(Cone(6, 4, 45, 32), Moved(Cone(2.5f, 1.5f, 16, 32), 0, 0, 30, 0, 40, 0), Moved(Cone(2.5f, 1.5f, 16, 32), 0, 0, 32, 0, -45, 0)), "wood", "#6B4428", 1, -1),
                new("Koruna", Merge(Moved(Sph(20, 32), 0, 0, 60), Moved(Sph(15, 32), 14, 4, 52), Moved(Sph(15, 32), -14, -3, 54), Moved(Sph(13, 32), 2, 10, 74)), "matte", "#3E9B4F", 2, 0),
            } },

        new() { Id = "spruce", Name = "Jedla", Category = "Stavby a priroda", Description = "Kmen a tri kuzele - dobre ako vianocna ozdoba (s ockom navrchu).",
            Build = (_, _, _) => new() {
                new("Kmen", Cyl(4, 14, 32), "wood", "#6B4428", 1, -1),
                new("Koruna", Merge(Moved(Cone(24, 4, 30, 32), 0, 0, 10), Moved(Cone(19, 3, 26, 32), 0, 0, 30), Moved(Cone(14, 0.5f, 26, 32), 0, 0, 48)), "matte", "#1F7A45", 2, 0),
                new("Ocko", Moved(Tor(3, 1, 24, 10), 0, 0, 73, 90, 0, 0), "gold", null, 4, 0),
            } },

        // Predmety
        new() { Id = "pawn", Name = "Sach - pesiak", Category = "Predmety", Description = "Rotacne teleso z profilu (Lathe) - skus upravit profil a vytvorit dalsie figurky. ~45 mm.",
            Build = (_, _, _) => new() { new("Pesiak", Lathe(new Vector2[] {
                new(12, 0), new(12, 4), new(9, 6), new(6, 12), new(4.5f, 24), new(8, 27), new(4, 29), new(7, 33), new(7.5f, 37), new(6, 41), new(3, 44), new(0, 45) }, 48), "marble", "#F4F1EA", 1, -1) } },

        new() { Id = "rook", Name = "Sach - veza", Category = "Predmety", Description = "Rotacne teleso + cimburie vyrezane booleovskou operaciou. ~50 mm.",
            Build = (_, _, _) => {
                // Lathe profile of (radius, height) points; the final point at radius 0 closes the
                // top at 45.
                var body = Lathe(new Vector2[] { new(13, 0), new(13, 4), new(10, 7), new(7.5f, 12), new(7, 36), new(10, 39), new(10, 45), new(0, 45) }, 48);
                for (int i = 0; i < 6; i++)
                    body = Merge(body, Moved(Moved(Box(5, 4, 6), 7.6f, 0, 44.5f), 0, 0, 0, 0, 0, i * 60));
                // A single part using -1 as the second integer, as every template's main part
                // does.
                return new() { new("Veza", body, "marble", "#2A2A2E", 1, -1) };
            } },

        new() { Id = "king", Name = "Sach - kral", Category = "Predmety", Description = "Rotacne teleso s korunou a krizom. ~70 mm.",
            Build = (_, _, _) => new() { new("Kral", Merge(
                Lathe(new Vector2[] { new(14, 0), new(14, 4), new(10, 8), new(7, 16), new(5.5f, 40), new(10, 44), new(6, 47), new(9, 55), new(7, 58), new(0, 58) }, 48),
                Merge(Moved(Box(3, 3, 12), 0, 0, 57), Moved(Box(10, 3, 3), 0, 0, 63))), "marble", "#F4F1EA", 1, -1) } },

        new() { Id = "vase", Name = "Vaza", Category = "Predmety", Description = "Profil vazy - tlac v rezime vazy (spiralizacia) alebo s vyplnou. ~110 mm.",
            Build = (_, _, _) => new() { new("Vaza", Lathe(new Vector2[] {
                new(0, 0), new(22, 0), new(28, 18), new(30, 40), new(22, 70), new(14, 90), new(17, 104), new(18, 110), new(0, 110) }, 64), "glass", "#5AA9E6", 1, -1) } },

        new() { Id = "mug", Name = "Hrnček", Category = "Predmety", Description = "Dutý valec (booleovske odobratie) s uchom. ~90 mm.",
            Build = (_, _, _) => {
                // The profile goes out to radius 20, up to 90, in to 18 and down to 5, giving a 2
                // mm wall and a 5 mm solid base in one Lathe.
                var mug = Lathe(new Vector2[] { new(0, 0), new(20, 0), new(20, 90), new(18, 90), new(18, 5), new(0, 5) }, 64);
                // The handle torus has its centre at x = 33, so its near side passes x = 21, just
                // outside the 20 mm wall, and is turned upright at half the height.
                var handle = Moved(Tor(12, 3, 32, 12), 33, 0, 45, 90, 0, 0);
                // Cup and handle merge into one part.
                return new() { new("Hrnček", Merge(mug, handle), "plastic", "#F4F1EA", 1, -1) };
            } },

        // Funkcne diely
        new() { Id = "box", Name = "Krabicka s vekom", Category = "Funkcne diely",
            Params = new()
            {
                new("w", "Sirka mm", 60, 20, 250), new("d", "Hlbka mm", 40, 20, 220), new("h", "Vyska mm", 30, 10, 200),
                new("wall", "Stena mm", 2, 1, 6), new("clr", "Vola veka mm", 0.25, 0, 1),
            },
            Description = "Parametricka krabicka: vonkajsi rozmer, hrubka steny a vole veka. Veko ma prelozenie, ktore zapadne dnu.",
            Build = (p, _, _) => {
                // Each value comes from the parameter dictionary or the same default listed in
                // Params; G applies no min/max range itself.
                float w = (float)G(p, "w", 60), d = (float)G(p, "d", 40), h = (float)G(p, "h", 30), t = (float)G(p, "wall", 2), clr = (float)G(p, "clr", 0.25);
                // Floor is w - 2t + 0.4 by d - 2t + 0.4, so it runs 0.2 mm into each wall; with
                // defaults that is 56.4 by 36.4 by 2.
                var body = Merge(Moved(Box(w - 2 * t + 0.4f, d - 2 * t + 0.4f, t), 0, 0, 0),
                    Rim(w, d, h, 0, t));
                // Lid insert size subtracts the wall and the clearance on both sides; defaults
                // give 60 - 4 - 0.5 = 55.5 and 40 - 4 - 0.5 = 35.5.
                float iw = w - 2 * t - 2 * clr, id = d - 2 * t - 2 * clr;
                // Full-size lid plate plus a 4 mm inner rim starting at t - 0.2, so the rim starts
                // 0.2 mm inside the plate.
                var lid = Merge(Box(w, d, t), Rim(iw, id, 4, t - 0.2f, t));
                // The lid is shifted d + 10 in y (50 mm with defaults) so both parts lie side by
                // side.
                return new() {
                    new("Krabicka", body, "matte", "#4C8DFF", 1, -1),
                    new("Veko", Moved(lid, 0, d + 10, 0), "matte", "#F2F4F7", 2, -1),
                };
            } },

        new() { Id = "gear", Name = "Ozubene koleso", Category = "Funkcne diely",
            Params = new()
            {
                new("teeth", "Pocet zubov", 20, 6, 120), new("module", "Modul mm", 2, 0.5, 5),
                new("thick", "Hrubka mm", 6, 1, 40), new("bore", "Diera mm", 5, 0, 30),
            },
            Description = "Pocet zubov, modul, hrubka a diera na hriadel. Dve kolesa s rovnakym modulom do seba zapadnu (vzdialenost osi = modul * (z1 + z2) / 2).",
            Build = (p, _, _) => new() { new("Ozubene koleso", Gear((int)G(p, "teeth", 20), (float)G(p, "module", 2), (float)G(p, "thick", 6), (float)G(p, "bore", 5)), "brushed", null, 1, -1) } },

        new() { Id = "keychain", Name = "Klucenka s textom", Category = "Funkcne diely",
            Params = new() { new("text", "Text", 0, 0, 1000, "SolveDor"), new("w", "Sirka mm", 60, 30, 120) },
            Description = "Zaoblena platnicka s dierou a vystupujucim textom (dvojfarebna tlac: text iny filament).",
            Build = (p, texts, ctx) => {
                // Plate height is 0.36 of the width; the default 60 gives 21.6.
                float w = (float)G(p, "w", 60), h = w * 0.36f;
                // Rounded rectangle with corner radius 0.3h and a 2.6 mm hole whose centre is
                // 0.32h in from the left edge: -30 + 6.912 = -23.088 with defaults.
                var plate = Plate(Shapes.RoundRect(w, h, h * 0.3f, 6), 3, "xy", new() { Circle(-w / 2 + h * 0.32f, 0, 2.6f, 24, true) });
                // The plate is lifted by 1.5 mm, half of its 3 mm thickness.
                plate.Transform(Matrix4x4.CreateTranslation(0, 0, 1.5f));
                var parts = new List<TemplatePart> { new("Platnicka", plate, "matte", "#1C1C22", 1, -1) };
                // If the context has no TextBuilder the null-conditional call yields null and no
                // text part is added; the string comes from texts with the fallback shown, at
                // height h * 0.5.
                var textMesh = ctx.TextBuilder?.Invoke(texts.GetValueOrDefault("text", "SolveDor"), "poppins-bold", h * 0.5);
                // An empty text mesh is also skipped, so the result may contain only the plate.
                if (textMesh != null && textMesh.TriangleCount > 0)
                {
                    var ext = Primitives.Extrude(textMesh, 1.2f);
                    var (lo, hi) = ext.Bounds();
                    // Width left for text after the hole end: 60 - 0.9 * 21.6 = 40.56 with
                    // defaults.
                    float maxW = w - h * 0.9f;
                    // Text is only shrunk, never enlarged; Max(1, ...) keeps a zero-width mesh
                    // from dividing by zero. An 81.12 mm wide text gives s = 0.5.
                    float s = MathF.Min(1f, maxW / MathF.Max(1, hi.X - lo.X));
                    // System.Numerics matrices multiply left to right, so the text is centred on
                    // the origin, scaled in x and y only, then shifted 0.22h to the right and
                    // raised to z = 3.
                    ext.Transform(Matrix4x4.CreateTranslation(-(lo.X + hi.X) / 2, -(lo.Y + hi.Y) / 2, 0) *
                        Matrix4x4.CreateScale(s, s, 1) * Matrix4x4.CreateTranslation(h * 0.22f, 0, 3));
                    parts.Add(new("Text", ext, "plastic", "#FFD54A", 2, 0));
                }
                // Returns the plate alone or plate plus raised text.
                return parts;
            } },

        new() { Id = "hook", Name = "Hacik na stenu", Category = "Funkcne diely",
            Params = new() { new("width", "Sirka mm", 20, 8, 60), new("reach", "Vylozenie mm", 30, 15, 80) },
            Description = "Profil J s dvoma dierami na skrutky. Tlacit nalezato (bez podpor).",
            Build = (p, _, _) => {
                // Width and reach fall back to 20 and 30, the defaults listed in Params.
                float w = (float)G(p, "width", 20), reach = (float)G(p, "reach", 30);
                // Back plate drawn in the y,z plane, 50 mm tall, 5 mm thick, with two 2.2 mm
                // radius screw holes at heights 25 and 40.
                var plate = Plate(P(-w / 2, 0, w / 2, 0, w / 2, 50, -w / 2, 50), 5, "yz",
                    new() { Circle(0, 40, 2.2f, 24, true), Circle(0, 25, 2.2f, 24, true) });
                // J profile in x,z: a 5 mm thick arm from x = 0.5 out to reach, then a 5 mm wide
                // lip rising to 12; with reach 30 the lip spans x 25 to 30. Extruded to width
                // minus 0.2.
                var arm = Plate(P(0.5f, 0, reach, 0, reach, 12, reach - 5, 12, reach - 5, 5, 0.5f, 5), w - 0.2f, "xz");
                // The plate is moved 2.5 mm in x before merging with the arm.
                return new() { new("Hacik", Merge(Moved(plate, 2.5f, 0, 0), arm), "matte", "#F2F4F7", 1, -1) };
            } },

        new() { Id = "phonestand", Name = "Drziak na telefon", Category = "Funkcne diely",
            Params = new() { new("angle", "Uhol stupne", 65, 45, 80), new("width", "Sirka mm", 70, 40, 120) },
            Description = "Klin s opierkou a zarazkou; uhol a sirka su parametre. Tlacit na boku.",
            Build = (p, _, _) => {
                // The angle parameter is in degrees and converted to radians; depth is a fixed 70
                // mm.
                float a = (float)(G(p, "angle", 65) * Math.PI / 180), w = (float)G(p, "width", 70), depth = 70;
                // End of the backrest at 70 mm along the angle; 65 degrees gives about (29.6,
                // 63.4).
                float ex = MathF.Cos(a) * depth, ey = MathF.Sin(a) * depth;
                // A closed x,z outline: an 80 mm base, a backrest up to (ex, ey) and a lip between
                // x = 6 and 12 reaching height 16, extruded by the width.
                var plate = Plate(P(0, 0, 80, 0, 80, 4, ex + 14, 4, ex + 6, ey, ex + 2, ey, 12, 8, 12, 16, 6, 16, 6, 4, 0, 4), w, "xz");
                return new() { new("Drziak", plate, "matte", "#E0463A", 1, -1) };
            } },
    };

    /// <summary>
    /// Compares Id with ordinal ==, so the match is case-sensitive; an unknown id returns the
    /// default value.
    /// </summary>
    public static ModelTemplate Find(string id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Cylinder with equal top and bottom radius.
    /// </summary>
    static Mesh Cyl(float r, float h, int seg = 32) => Primitives.Cylinder(r, r, h, seg);
    /// <summary>
    /// Cylinder with different end radii; an r2 of 0 gives a pointed cone.
    /// </summary>
    static Mesh Cone(float r1, float r2, float h, int seg = 32) => Primitives.Cylinder(r1, r2, h, seg);
    /// <summary>
    /// Sphere shifted down by its radius in z; segments in latitude are half those in longitude.
    /// </summary>
    static Mesh Sph(float r, int seg = 32) => Moved(Primitives.Sphere(r, seg, seg / 2), 0, 0, -r);
    /// <summary>
    /// Torus shifted down by its tube radius in z.
    /// </summary>
    static Mesh Tor(float R, float r, int seg = 32, int tube = 12) => Moved(Primitives.Torus(R, r, seg, tube), 0, 0, -r);
    /// <summary>
    /// Any positive bevel selects a rounded box with 3 as its final argument; zero or negative
    /// gives a plain box.
    /// </summary>
    static Mesh Box(float w, float d, float h, float bevel = 0) => bevel > 0 ? Primitives.RoundedBox(w, d, h, bevel, 3) : Primitives.Box(w, d, h);

    static Vector3 V(float x, float y, float z) => new(x, y, z);
    /// <summary>
    /// Pairs consecutive floats into points; P(12, 0, -10, 0) gives (12,0) and (-10,0), an odd
    /// final value is ignored and no input gives an empty list.
    /// </summary>
    static List<Vector2> P(params float[] xy) { var l = new List<Vector2>(); for (int i = 0; i + 1 < xy.Length; i += 2) l.Add(new(xy[i], xy[i + 1])); return l; }
    /// <summary>
    /// Rotates a z cylinder 90 degrees about y; x is reduced by half the length so the given x
    /// names the rod's middle, e.g. the motorboat rail at x = -8, length 60, is translated to -38.
    /// </summary>
    static Mesh CylX(float r, float len, float x, float y, float z, int seg = 32) => Moved(Cyl(r, len, seg), x - len / 2, y, z, 0, 90, 0);
    /// <summary>
    /// Same idea for a rod turned 90 degrees about x, with y offset by half the length.
    /// </summary>
    static Mesh CylY(float r, float len, float x, float y, float z, int seg = 32) => Moved(Cyl(r, len, seg), x, y + len / 2, z, 90, 0, 0);
    /// <summary>
    /// Returns the stored value for k, or d when the key is absent.
    /// </summary>
    static double G(Dictionary<string, double> p, string k, double d) => p.TryGetValue(k, out var v) ? v : d;

    /// <summary>
    /// Arm geometry hangs below a ball at the origin, so the part's pivot vector acts as the
    /// shoulder joint when the part is rotated.
    /// </summary>
    internal static Mesh Arm() => Merge(Moved(Cone(3.2f, 2.6f, 22, 32), 0, 0, -22), Moved(Sph(3.3f, 32), 0, 0, -26.5f), Sph(3.4f, 32));
    /// <summary>
    /// Leg likewise hangs below a hip ball at the origin, ending in a foot box shifted -2.5 in y.
    /// </summary>
    internal static Mesh Leg() => Merge(Moved(Cone(4.4f, 3.6f, 30, 32), 0, 0, -31), Moved(Box(8, 13, 4, 1.5f), 0, -2.5f, -33), Sph(4.4f, 32));
    /// <summary>
    /// Boxy robot arm, also hanging below a ball at the origin.
    /// </summary>
    internal static Mesh RobotArm() => Merge(Moved(Box(7, 7, 22, 2), 0, 0, -22), Moved(Sph(4.2f, 16), 0, 0, -24), Sph(4f, 32));

    /// <summary>Obvodove steny krabice s hrubkou t a vyskou hh, zacinajuce vo vyske z0.</summary>
    private static Mesh Rim(float ww, float dd, float hh, float z0, float t)
    {
        // Two full-length walls at y = ±(dd - t)/2 and two side walls dd - 2t + 0.4 long at x =
        // ±(ww - t)/2, which run 0.2 mm into each long wall. With 60 by 40 and t = 2: long walls
        // at y = ±19, side walls 36.4 long at x = ±29.
        return Merge(
            Moved(Box(ww, t, hh), 0, (dd - t) / 2, z0),
            Moved(Box(ww, t, hh), 0, -(dd - t) / 2, z0),
            Moved(Box(t, dd - 2 * t + 0.4f, hh), (ww - t) / 2, 0, z0),
            Moved(Box(t, dd - 2 * t + 0.4f, hh), -(ww - t) / 2, 0, z0));
    }
}
