/*
 * Exercises the polyeder model on small flat shapes built by the Polyeder helper. In those shapes,
 * edges name their points by 1-based number and faces list 1-based edge numbers, with a negative
 * entry walking that edge backwards. The tests cover serialisation round trips, hole removal,
 * merging, splitting reinforcement into bars, edge lookup and checking, the extra values kept in
 * the radius array, matrix transforms with the cached bounding box, cloning and the text dump.
 * Each test builds its own objects; only the read-only Square coordinates are shared. In every
 * case asserted here, CompareKey reads as point count, edge count and face count joined by
 * semicolons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dormebex.NUtilLibrary;
using Xunit;

namespace Dormebex.Tests
{
    public class PolyederModelTests
    {
        /// <summary>A polyeder with the given points (x, y) at z = 0, edges (begin, end) and faces.</summary>
        internal static CBaseElementPolyeder Polyeder(double[] xy, int[] edges, params int[][] faces)
        {
            var p = new CBaseElementPolyeder();
            // xy is read in (x, y) pairs, so an odd length throws IndexOutOfRangeException at xy[i
            // + 1]; entry k of the pairs becomes point number k + 1 for the edges.
            for (var i = 0; i < xy.Length; i += 2) p.point.Add(new CElementPoint(xy[i], xy[i + 1], 0));
            // Pairs of 1-based point numbers; entry k becomes edge number k + 1 for the faces.
            // Nothing is checked here, so tests can build broken shapes for CheckPolyeder.
            for (var i = 0; i < edges.Length; i += 2) p.edge.Add(new CElementEdge(edges[i], edges[i + 1]));
            foreach (var f in faces)
            {
                var face = new CElementFace();
                // Signed edge numbers kept in the given order; a face may hold several loops one
                // after another, as the hole tests do.
                foreach (var e in f) face.Add(e);
                p.face.Add(face);
            }
            return p;
        }

        /// <summary>
        /// Flattens the edges back into begin, end pairs in list order, the layout the Polyeder
        /// helper takes, so results compare directly with input arrays.
        /// </summary>
        private static int[] Edges(CBaseElementPolyeder p) => p.edge.SelectMany(e => new[] { e.begin, e.end }).ToArray();

        /// <summary>
        /// Corners (0,0), (4,0), (4,4), (0,4), so edges 1-2, 2-3, 3-4, 4-1 close a 4 x 4 square.
        /// </summary>
        private static readonly double[] Square = { 0, 0, 4, 0, 4, 4, 0, 4 };

        [Fact]
        public void Serialisation_RoundTripsInEveryForm()
        {
            var p = Polyeder(Square, new[] { 1, 2, 2, 3, 3, 4, 4, 1 }, new[] { 1, 2, 3, 4 });
            p.ID = Guid.NewGuid();
            // Two radius entries of 5; index 1 is read back after each round trip.
            p.AddRadius(2, 5f);
            foreach (var form in new[] { BinaryCompress.ProtoBuf, BinaryCompress.GZipStream, BinaryCompress.Default })
            {
                var back = DeserializeVarbinaryMax.DeserializePolyeder(DeserializeVarbinaryMax.SerializePolyeder(p, form), form);
                Assert.True(back == p);
                Assert.Equal(p.ID, back.ID);
                Assert.Equal(new[] { 1, 2, 3, 4 }, back.face[0].Edges_L);
                Assert.Equal(5f, back.GetRadius(1));
            }

            var colours = new Dictionary<CBaseElementPolyeder, int> { [p] = 0x00FF00 };
            var read = DeserializeVarbinaryMax.DeserializePolyederColorDictionary(DeserializeVarbinaryMax.SerializePolyederColorDictionary(colours));
            Assert.Equal(0x00FF00, read.Single().Value);
            Assert.True(read.Single().Key == p);

            // A blob that is no GZip throws instead of being read again and again.
            var notGZip = System.Threading.Tasks.Task.Run(() => Assert.ThrowsAny<Exception>(() => DeserializeVarbinaryMax.DeserializePolyeder(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, BinaryCompress.GZipStream)));
            // Wait returns false on timeout; if the inner ThrowsAny fails, the faulted task makes
            // Wait throw instead.
            Assert.True(notGZip.Wait(10000));
        }

        [Fact]
        public void RemoveHoles_DropsHoleEdgesAndRenumbers()
        {
            // Hole points 1-3 and hole edges 1-3 come first; the face lists the outer loop, then
            // the hole.
            var p = Polyeder(new double[] { 1, 1, 2, 1, 1, 2, 0, 0, 4, 0, 4, 4, 0, 4 },
                new[] { 1, 2, 2, 3, 3, 1, 4, 5, 5, 6, 6, 7, 7, 4 }, new[] { 4, 5, 6, 7, 1, 2, 3 });

            // Outer edges 4-7 become edges 1-4 and points 4-7 become points 1-4, so edge 7, (7,
            // 4), turns into (4, 1); the hole's points and edges are gone.
            var result = PolyederFunction.RemoveHoles(p);

            Assert.Equal("4;4;1", result.CompareKey);
            Assert.Equal(new[] { 1, 2, 3, 4 }, result.face[0].Edges_L);
            Assert.Equal(new[] { 1, 2, 2, 3, 3, 4, 4, 1 }, Edges(result));
            Assert.Equal(new CElementPoint(0, 0, 0), result.point[0]);
            // The input still has all seven points and edges, so RemoveHoles returns a new
            // polyeder rather than editing p.
            Assert.Equal("7;7;1", p.CompareKey);
        }

        [Fact]
        public void RemoveHoles_AlsoDropsTheFirstEdgeWhenNoFaceUsesIt()
        {
            // Edge 1 (points 5-6) belongs to no face.
            var p = Polyeder(new double[] { 0, 0, 4, 0, 4, 4, 0, 4, 9, 9, 1, 1, 2, 1, 1, 2 },
                new[] { 5, 6, 1, 2, 2, 3, 3, 4, 4, 1, 6, 7, 7, 8, 8, 6 }, new[] { 2, 3, 4, 5, 6, 7, 8 });

            // Edges 2-5 form the outer loop over points 1-4; the unused edge 1 and point 5 at (9,
            // 9) go along with the hole, and edges 2-5 are renumbered 1-4.
            var result = PolyederFunction.RemoveHoles(p);

            Assert.Equal("4;4;1", result.CompareKey);
            Assert.Equal(new[] { 1, 2, 2, 3, 3, 4, 4, 1 }, Edges(result));
        }

        [Fact]
        public void RemoveHoles1_KeepsTheOuterLoopAndDropsFacesOfTheHole()
        {
            // The first face runs the outer loop 1-4 and then the hole loop 5-7; the second face
            // is the hole loop reversed.
            var p = Polyeder(new double[] { 0, 0, 4, 0, 4, 4, 0, 4, 1, 1, 2, 1, 1, 2 },
                new[] { 1, 2, 2, 3, 3, 4, 4, 1, 5, 6, 6, 7, 7, 5 }, new[] { 1, 2, 3, 4, 5, 6, 7 }, new[] { -7, -6, -5 });

            var result = PolyederFunction.RemoveHoles1(p);

            Assert.Single(result.face);
            Assert.Equal(new[] { 1, 2, 3, 4 }, result.face[0].Edges_L);
            // Unlike RemoveHoles, RemoveHoles1 keeps all seven edges and only shortens and drops
            // faces.
            Assert.Equal(7, result.edge.Count);
            // Closed faces come back as they are.
            Assert.Equal(2, PolyederFunction.RemoveHoles1(Polyeder(Square, new[] { 1, 2, 2, 3, 3, 4, 4, 1 }, new[] { 1, 2, 3, 4 }, new[] { -4, -3, -2, -1 })).face.Count);
        }

        [Fact]
        public void AddBasePolyeder_ShiftsPointAndEdgeNumbers()
        {
            var p = Polyeder(Square, new[] { 1, 2, 2, 3, 3, 4, 4, 1 }, new[] { 1, 2, 3, 4 });
            var q = Polyeder(new double[] { 0, 0, 1, 0, 0, 1 }, new[] { -2, 3, 3, 1, 1, 2 }, new[] { -1, 2, 3 });
            q.type = PolyederType.Reinforcement;

            // q's points and edges are appended after p's four of each, so q's point and edge
            // numbers grow by 4 with their signs kept.
            Assert.True(p.AddBasePolyeder(q));

            Assert.Equal("7;7;2", p.CompareKey);
            // q's first edge (-2, 3) is now edge 5 with ends (-6, 7).
            Assert.Equal(new[] { -6, 7 }, new[] { p.edge[4].begin, p.edge[4].end });
            // q's face (-1, 2, 3) now refers to edges 5, 6 and 7, the first still backwards.
            Assert.Equal(new[] { -5, 6, 7 }, p.face[1].Edges_L);
            Assert.Equal(PolyederType.Reinforcement, p.type);
        }

        [Fact]
        public void BarsFromReinforcement_SplitWhereEdgesDoNotJoin()
        {
            // Edges 1-2 and 2-3 share point 2 and form one chain; edge 5-6 touches neither, and
            // point 4 at (5, 5) is used by no edge.
            var p = Polyeder(new double[] { 0, 0, 1, 0, 1, 1, 5, 5, 5, 6, 6, 6 }, new[] { 1, 2, 2, 3, 5, 6 });
            p.type |= PolyederType.Reinforcement;
            // One diameter per edge in edge order: 10 and 12 for the chain, 14 for the lone edge.
            foreach (var diameter in new[] { 10f, 12f, 14f }) p.AddRadius(diameter);
            p.AddBendingrolle(3, 40f);

            var bars = p.CreateListOfBarsFromPolyeder();

            // The chain becomes the first bar with three points and two edges, the lone edge a
            // second bar with two points and one edge; neither bar has faces.
            Assert.Equal(2, bars.Count);
            Assert.Equal("3;2;0", bars[0].CompareKey);
            Assert.Equal(new[] { 10f, 12f }, bars[0].Radius.GetListOfAllValues());
            Assert.Equal(new[] { 40f }, bars[0].Bendingrolle.GetListOfAllValues());
            Assert.Equal("2;1;0", bars[1].CompareKey);
            // The second bar starts at (5, 6), so the unused point (5, 5) is left out.
            Assert.Equal(new CElementPoint(5, 6, 0), bars[1].point[0]);
            Assert.Equal(new[] { 14f }, bars[1].Radius.GetListOfAllValues());
            Assert.True(bars[1].type.HasFlag(PolyederType.Reinforcement));

            // Joined edges, or anything that is no reinforcement, come back as the same polyeder.
            var joined = Polyeder(new double[] { 0, 0, 1, 0, 1, 1 }, new[] { 1, 2, 2, 3 });
            // Assert.Same checks that the very instance comes back, not a copy.
            Assert.Same(joined, joined.CreateListOfBarsFromPolyeder().Single());
            joined.type |= PolyederType.Reinforcement;
            Assert.Same(joined, joined.CreateListOfBarsFromPolyeder().Single());
        }

        [Fact]
        public void AppendEdge_FindsExistingEdgesInEitherDirection()
        {
            var p = Polyeder(Square, new[] { 1, 2 });

            Assert.Equal(1, p.AppendEdge(1, 2));
            // Asked for in reverse, the same edge comes back negated, the way faces refer to
            // backward edges.
            Assert.Equal(-1, p.AppendEdge(2, 1));
            // Points 3-4 have no edge yet, so one is appended as edge 2.
            Assert.Equal(2, p.AppendEdge(3, 4));
            Assert.Equal(2, p.edge.Count);
        }

        [Fact]
        public void EveryEdgeInTwoFaces_CountsFaceUse()
        {
            var edges = new[] { 1, 2, 2, 3, 3, 1 };
            // Faces (1, 2, 3) and (-3, -2, -1) use each triangle edge once in each direction, two
            // uses per edge; with one face each edge is used only once.
            Assert.True(Polyeder(Square, edges, new[] { 1, 2, 3 }, new[] { -3, -2, -1 }).IsEveryEdgeInTwoFaces());
            Assert.False(Polyeder(Square, edges, new[] { 1, 2, 3 }).IsEveryEdgeInTwoFaces());
            Assert.True(new CBaseElementPolyeder().IsEveryEdgeInTwoFaces());
        }

        [Fact]
        public void CheckPolyeder_FindsAndCleansErrors()
        {
            // Edge 5 has length zero; face 2 lists edge 1 twice in a row; face 3 has two edges.
            var p = Polyeder(Square, new[] { 1, 2, 2, 3, 3, 4, 4, 1, 2, 2 },
                new[] { 1, 5, 2, 3, 4 }, new[] { 1, 1, -1, 2, 3, 4 }, new[] { 1, 2 });

            // Run with true on a polyeder with the faults listed above, it returns true and edits
            // the faces in place.
            Assert.True(p.CheckPolyeder(true));

            // The zero-length edge 5 is taken out of the first face.
            Assert.Equal(new[] { 1, 2, 3, 4 }, p.face[0].Edges_L);
            // The repeated 1 and the following -1 collapse to a single 1; the two-edge face is
            // removed.
            Assert.Equal(new[] { 1, 2, 3, 4 }, p.face[1].Edges_L);
            Assert.Equal(2, p.face.Count);
            // Edge (1, 9) names point 9, but Square has only four points.
            Assert.False(Polyeder(Square, new[] { 1, 9, 9, 1, 1, 2 }, new[] { 1, 2, 3 }).CheckPolyeder(false));
            // The face names edge 4, but only three edges exist.
            Assert.False(Polyeder(Square, new[] { 1, 2, 2, 3, 3, 1 }, new[] { 1, 2, 4 }).CheckPolyeder(false));
            // Without faces, zero-length edges leave the edge list.
            var lines = Polyeder(Square, new[] { 1, 2, 3, 3, 3, 4 });
            lines.face = null;
            Assert.True(lines.CheckPolyeder(true));
            // Edge (3, 3) leaves the edge list itself, leaving edges 1-2 and 3-4.
            Assert.Equal(new[] { 1, 2, 3, 4 }, Edges(lines));
        }

        [Fact]
        public void SpecialColourAndSmoothing_LiveInTheRadiusArray()
        {
            var p = new CBaseElementPolyeder();
            Assert.False(p.IsSpecialColorDefined());
            p.SetSpecialColor(0x80FF4020);
            p.SetSmoothing(true);

            // Setting the colour or smoothing creates the radius array, so IsRadius turns true
            // without any diameter added.
            Assert.True(p.IsRadius());
            Assert.Equal(0x80FF4020u, p.GetSpecialColor());
            Assert.True(p.IsSmoothingDefined() && p.GetSmoothing());
            p.HalfSpecialColor();
            // Each colour channel moves 75 % of the way to 127, alpha halves.
            Assert.Equal(0x409F6F67u, p.GetSpecialColor());

            var copy = new CBaseElementPolyeder();
            // CopySpecialColor reads the colour out of another polyeder's radius array.
            copy.CopySpecialColor(p.Radius);
            Assert.Equal(p.GetSpecialColor(), copy.GetSpecialColor());

            // Diameters stored before the colour stay as they are.
            var withDiameter = new CBaseElementPolyeder();
            withDiameter.AddRadius(2, 5f);
            withDiameter.SetSpecialColor(0x80FF4020);
            withDiameter.HalfSpecialColor();
            Assert.Equal(0x409F6F67u, withDiameter.GetSpecialColor());
            // Setting and halving the colour leaves the second diameter untouched.
            Assert.Equal(5f, withDiameter.GetRadius(1));
        }

        [Fact]
        public void RadiusAndBendingRoll_ByIndex()
        {
            var p = new CBaseElementPolyeder();
            Assert.Equal(0f, p.GetRadius(0));
            // An empty array reads as 0 through GetRadius, but SetRadius throws.
            Assert.Throws<InvalidOperationException>(() => p.SetRadius(0, 1f));
            p.AddRadius(2, 5f);
            p.AddRadius(6f);
            // AddRadius(2, 5f) stored two entries of 5 and AddRadius(6f) one of 6, giving indexes
            // 0-2.
            Assert.Equal(new[] { 5f, 5f, 6f }, new[] { 0, 1, 2 }.Select(p.GetRadius));
            p.SetRadius(1, 7f);
            // The value set with index 1 is read back through GetRadius index 2.
            Assert.Equal(7f, p.GetRadius(2));

            Assert.False(p.IsBendingRolleDefined());
            p.AddBendingrolle(0, 0.0005f);
            // A single entry of 0.0005 reads as 0 at index 3 and does not count as defined.
            Assert.Equal(0f, p.GetBendingrolle(3));
            Assert.True(p.AllBendinrolleAreEqual());
            Assert.False(p.IsBendingRolleDefined());
            p.Bendingrolle = null;
            p.AddBendingrolle(0, 30f);
            Assert.True(p.IsBendingRolleDefined());
            // Index 9 lies past the single entry yet reads 30.
            Assert.Equal(30f, p.GetBendingrolle(9));
        }

        [Fact]
        public void MatrixAndBoundingBox_MoveThePointsAndRecompute()
        {
            var p = Polyeder(Square, new int[0]);
            p.SetMinMaxBox();
            // Row-major 4 x 4: elements 3, 7 and 11 translate by (10, 0, -2), so the corners move
            // to x 10-14 and z -2; the box read after this reflects the move.
            p.MultiplyWithMatrix(new double[] { 1, 0, 0, 10, 0, 1, 0, 0, 0, 0, 1, -2, 0, 0, 0, 1 });
            p.SetMinMaxBox();

            Assert.Equal(new CElementPoint(10, 0, -2), p.MinPoint);
            Assert.Equal(new CElementPoint(14, 4, -2), p.MaxPoint);
            // The box is cached until reset.
            p.point[0].X = -100;
            p.SetMinMaxBox();
            Assert.Equal(10, p.MinPoint.X);
            p.SetMinMaxBox(true);
            Assert.Equal(-100, p.MinPoint.X);
        }

        [Fact]
        public void Clone_IsDeepAndShallowCloneShares()
        {
            var p = Polyeder(Square, new[] { 1, 2 }, new[] { 1 });
            p.AddRadius(1f);
            var deep = (CBaseElementPolyeder)p.Clone();
            var shallow = (CBaseElementPolyeder)p.ShallowClone();

            deep.point[0].X = 9;
            deep.face[0].Add(2);
            deep.Radius.SetObject(0, 3f);
            // Point, face list and radius of the original are unchanged, so Clone copies all three
            // rather than sharing them.
            Assert.Equal(0, p.point[0].X);
            Assert.Single(p.face[0].Edges_L);
            Assert.Equal(1f, p.GetRadius(0));
            // ShallowClone shares the point objects, so a change through it shows in p.
            shallow.point[0].X = 8;
            Assert.Equal(8, p.point[0].X);
            Assert.True(p != deep);
        }

        [Fact]
        public void FileDump_WritesPointsEdgesAndFaces()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dormebex-" + Guid.NewGuid().ToString("N"));
            var old = Environment.CurrentDirectory;
            Directory.CreateDirectory(dir);
            try
            {
                // The working directory and a D:/temp/view3d subfolder are set up inside dir; the
                // search below looks through all of dir's subfolders, so the dump is found
                // wherever below dir it lands.
                Environment.CurrentDirectory = dir;
                Directory.CreateDirectory(Path.Combine(dir, "D:", "temp", "view3d"));
                Polyeder(Square, new[] { 1, 2, 2, 3, 3, 4, 4, 1 }, new[] { 1, 2, 3, -4 }).SavePolyederToFile();

                var file = Directory.GetFiles(dir, "*PolyFile-*", SearchOption.AllDirectories).Single();
                var text = File.ReadAllText(file);
                Assert.Contains("Ecken = 4  Kanten  = 4 Flaechen = 1", text);
                // The third point (4, 4) is written with 18 decimals in exponent form.
                Assert.Contains("3-ter Punkt: 4.000000000000000000E+000, 4.000000000000000000E+000", text);
                // Edge 4 runs from 4 to 1; as face entry -4 it is written backwards, from 1 to 4.
                Assert.Contains("Nummer    -4 von     1, nach     4", text);
            }
            finally
            {
                // Environment.CurrentDirectory is process-wide, so it is restored first, before
                // the folder that is current gets deleted.
                Environment.CurrentDirectory = old;
                Directory.Delete(dir, true);
            }
        }
    }
}
