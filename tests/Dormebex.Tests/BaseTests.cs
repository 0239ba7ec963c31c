/*
 * Checks the drawing and geometry base types. These are CountArray's run counting, the rounding
 * and equality of element points and edges, LKPoint's polygon and line tests, hit testing over a
 * BaseArray, and the collision log writing through log4net. Box is a minimal CBase, so BaseArray
 * selection can be driven with plain rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Dormebex.NBase;
using Dormebex.NBase.Geometry2D;
using Dormebex.NBase.Objects;
using Dormebex.NUtilLibrary;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace Dormebex.Tests
{
    public class BaseTests
    {
        /// <summary>A drawn object as a caller defines one: hit when the point lies in its rectangle.</summary>
        private sealed class Box : CBase
        {
            private readonly Rectangle _rect;

            /// <summary>
            /// Red and Blue are the two colours handed to CBase; the test reads Red back as Color.
            /// </summary>
            public Box(Rectangle rect, string id) : base(Color.Red, Color.Blue, FT_SELECTABLE, id) => _rect = rect;

            public override CBase CreateCopy() => new Box(_rect, IDstring);

            public override void GetBoundingRect(ref Rectangle rect) => rect = _rect;

            /// <summary>
            /// Tol widens the rectangle on every side. The method returns 0 for a hit and -1 for a
            /// miss, setting Base to this object or null.
            /// </summary>
            public override int GetSelected(Point point, int Tol, int Flags, ref CBase Base)
            {
                var area = _rect;
                area.Inflate(Tol, Tol);
                Base = area.Contains(point) ? this : null;
                return Base == null ? -1 : 0;
            }
        }

        [Fact]
        public void CountArray_RunsAndSpecialEntries()
        {
            // These adds trace to the counters below: the two 2f form one run of 2 and the special
            // entry keyed -1 gets counter -1. The next 2f starts a new run of 1, and 3f adds
            // another run of 1.
            var a = new CountArray();
            a.AddCountObject(2f);
            a.AddCountObject(2f);
            a.AddCountObject(-1, 255f);
            a.AddCountObject(2f);
            a.AddCountObject(3f, true);
            // A second special entry with the same key adds no counter, and GetSpecialObject then
            // returns 128, not 255.
            a.AddCountObject(-1, 128f);

            Assert.Equal(new[] { 2, -1, 1, 1 }, a.m_Counter);
            Assert.Equal(3, a.CountOfProperty);
            // Special entries are left out, and the runs expand to 2, 2, 2, 3.
            Assert.Equal(new[] { 2f, 2f, 2f, 3f }, a.GetListOfAllValues());
            // An index past the values returns 0f rather than throwing, while SetObject at that
            // index throws.
            Assert.Equal(new[] { 2f, 2f, 2f, 3f, 0f }, Enumerable.Range(0, 5).Select(a.GetObject));
            Assert.Equal(128f, a.GetSpecialObject(-1));
            Assert.Equal(1, a.IsSpecialObject(-1));
            Assert.Equal(-1, a.IsSpecialObject(-2));
            Assert.Equal(1, a.GetCounterObject(1));
            Assert.False(a.AllObjectAreEqual());
            Assert.Throws<IndexOutOfRangeException>(() => a.SetObject(4, 1f));

            var b = new CountArray();
            b.AddCountObject(0, 7f);
            // Appending a after a special keyed 0 gives counters 0, 2, 1, 1: a's runs follow, and
            // a's special entry is not among them.
            b.AddObjectList(a);
            Assert.True(b.AllObjectAreEqual());
            // With that leading special entry, b reports all objects equal and answers 7 for an
            // index past the end.
            Assert.Equal(7f, b.GetObject(99));
            Assert.Equal(new[] { 0, 2, 1, 1 }, b.m_Counter);
        }

        [Fact]
        public void PointsEdgesFaces_RoundCompareAndIndex()
        {
            var p = new CElementPoint(1.23456, 0, 0);
            // Coordinates are kept rounded to three decimals, so 1.23456 becomes 1.235.
            Assert.Equal(1.235, p.X);
            // Equality allows small differences, while 1.237 against 1.235 is too far apart.
            Assert.Equal(new CElementPoint(1.2355, 0.001, 0), p);
            Assert.NotEqual(new CElementPoint(1.237, 0, 0), p);
            // The Det variant keeps seven decimals, and Clone keeps that precision.
            Assert.Equal(0.1234568, new CElementPointDet(0.123456789, 0, 0).X);
            Assert.Equal(0.1234568, ((CElementPoint)new CElementPointDet(0.123456789, 0, 0).Clone()).X);
            // A 3-4-5 triangle gives length 5; a null point gives -1 instead of an exception.
            Assert.Equal(5, CElementPoint.GetLength(new CElementPoint(0, 0, 0), new CElementPoint(3, 4, 0)));
            Assert.Equal(-1, CElementPoint.GetLength(p, null));
            // Opposite directions count as the same vector.
            Assert.True(new CElementPoint(1, 0, 0).EqualVector(new CElementPoint(-1, 0, 0)));

            // Edges compare by their ordered end indices, so 1-2 differs from 2-1.
            Assert.True(new CElementEdge(1, 2) == new CElementEdge(1, 2));
            Assert.False(new CElementEdge(1, 2) == new CElementEdge(2, 1));
            // Equal points and edges are one entry in a hash set.
            Assert.Single(new HashSet<CElementPoint> { new CElementPoint(1, 2, 3), new CElementPoint(1, 2, 3) });
            Assert.Single(new HashSet<CElementEdge> { new CElementEdge(1, 2), new CElementEdge(1, 2) });

            var square = PolyederModelTests.Polyeder(new double[] { 0, 0, 1, 0, 1, 1 }, new[] { 1, 2, 2, 3, 3, 1 }, new[] { 1, -2, 3 });
            // Index 3 of the face yields -1.
            Assert.Equal(new[] { 0, 2, 2, -1 }, Enumerable.Range(0, 4).Select(i => square.face[0].PointIndex(i, square)));
        }

        [Theory]
        [InlineData(4, 4, 3)]
        [InlineData(2, 0, 2)]
        [InlineData(2, 2, 1)]
        [InlineData(5, 5, 0)]
        public void PointInPolygon_CornerEdgeInsideOutside(double x, double y, int expected)
        {
            // A closed square with the first corner repeated; the length passed counts values, 10,
            // not points.
            var square = new double[] { 0, 0, 4, 0, 4, 4, 0, 4, 0, 0 };
            // Results per case: 3 for the corner (4,4), 2 on an edge, 1 inside, 0 outside, with
            // 0.001 as the tolerance.
            Assert.Equal(expected, LKPoint.IsPointInPolygon(square, square.Length, x, y, 0.001));
        }

        [Fact]
        public void DistanceToLine_IsSigned()
        {
            // The sign shows the side: for the line from (0,0) to (4,0), a point at y = -2 gives
            // -2 and one at y = 2 gives 2.
            Assert.Equal(-2, LKPoint.AbstandPunktvonLinie(0, 0, 4, 0, 1, -2, 0.001), 9);
            Assert.Equal(2, LKPoint.AbstandPunktvonLinie(0, 0, 4, 0, 1, 2, 0.001), 9);
            // For the upward line at x = 1, the point (4,2) lies 3 to the right and gets -3.
            Assert.Equal(-3, LKPoint.AbstandPunktvonLinie(1, 0, 1, 5, 4, 2, 0.001), 9);
            // The distance from (2,0) to the diagonal through the origin is the square root of 2;
            // only its size is compared.
            Assert.Equal(Math.Sqrt(2), Math.Abs(LKPoint.AbstandPunktvonLinie(0, 0, 1, 1, 2, 0, 0.001)), 9);
        }

        [Fact]
        public void BaseArray_SelectsTheLastHitAndFindsById()
        {
            // Boxes a and b overlap around (7,7); the null entry and the far second a check
            // skipping and duplicate ids.
            var list = new BaseArray { new Box(new Rectangle(0, 0, 10, 10), "a"), null, new Box(new Rectangle(5, 5, 10, 10), "b"), new Box(new Rectangle(50, 50, 1, 1), "a") };
            CBase hit = null;

            // Both boxes contain (7,7), and the index of the later one, 2, is returned with its
            // object.
            Assert.Equal(2, list.GetSelected(new Point(7, 7), 0, 0, ref hit));
            Assert.Equal("b", hit.IDstring);
            Assert.Equal(0, list.GetSelected(new Point(1, 1), 0, 0, ref hit));
            // A miss returns -1 and sets hit to null.
            Assert.Equal(-1, list.GetSelected(new Point(40, 40), 0, 0, ref hit));
            Assert.Null(hit);
            // Both entries with id a are found, and the null entry is skipped.
            Assert.Equal(2, list.ObjectsWithID("a").Count);
            Assert.Equal(Color.Red, ((CBase)list[0]).Color);
        }

        [Fact]
        public void CollisionLog_WritesToTheCollisionLogLogger()
        {
            var memory = new MemoryAppender();
            // Events go to an in-memory appender on the helper assembly's repository, so they can
            // be read back.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(CollisionLogHelperClass).Assembly), memory);
            var log = new CollisionLogHelperClass();

            log.WarnFormat("{0} collisions in {1}", 3, "level 1");
            log.Error("failed", new InvalidOperationException());

            var events = memory.PopAllEvents();
            // The helper logs under the logger name CollisionLog, and format arguments are
            // rendered into the message.
            Assert.Equal("CollisionLog", events[0].LoggerName);
            Assert.Equal("3 collisions in level 1", events[0].RenderedMessage);
            // The exception passed to Error is kept on the event.
            Assert.IsType<InvalidOperationException>(events[1].ExceptionObject);
            Assert.True(log.IsDebugEnabled() && log.IsErrorEnabled());
        }
    }
}
