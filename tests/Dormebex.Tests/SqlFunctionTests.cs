/*
 * Calls the SQL Server CLR functions directly with SqlTypes arguments and checks their results.
 * CreatePicture turns a comma-separated list of x, y values into a flat polyeder blob, which the
 * tests pass on to PolyederBox for extents, point counts, fixture lengths and areas, and to
 * PolyederFunction for merging. Results are read back with DeserializeVarbinaryMax. Matrices
 * travel as serialized arrays of 16 row-major doubles, built by CreateMatrix or the Matrix helper.
 * Blobs are read in the form named by a format byte; SqlNull blobs, main matrices and GUIDs give
 * SqlNull results, while a null matrixPU is accepted.
 */
using System;
using System.Data.SqlTypes;
using System.Linq;
using Dormebex.NUtilLibrary;
using Xunit;

namespace Dormebex.Tests
{
    /// <summary>The CLR functions, called with SqlTypes values the way SQL Server calls them.</summary>
    public class SqlFunctionTests
    {
        /// <summary>
        /// Format byte for ProtoBuf blobs; byte 1 reads GZip and SqlByte.Null the plain form, as
        /// the compression test shows.
        /// </summary>
        private static readonly SqlByte ProtoBuf = new SqlByte((byte)BinaryCompress.ProtoBuf);
        /// <summary>
        /// GetAreaSurfaceFixture returns a value for this GUID and GetLengthLinieFixture returns
        /// null.
        /// </summary>
        private static readonly SqlGuid AreaFixture = new SqlGuid("827f36c3-1d6d-41cc-a97a-14b9bd4b925d");
        /// <summary>
        /// The reverse of AreaFixture: GetLengthLinieFixture sums with it, GetAreaSurfaceFixture
        /// returns null.
        /// </summary>
        private static readonly SqlGuid LineFixture = new SqlGuid("e39bba01-07be-4223-b713-8b8a8fefbe01");
        /// <summary>
        /// A zero translation, used where a non-null main matrix is needed but nothing should move.
        /// </summary>
        private static readonly SqlBinary Identity = CreateMatrix.DefineMatrixByTranslation(0, 0, 0);

        /// <summary>
        /// A 2 x 3 rectangle from four x, y pairs; each access builds a new blob.
        /// </summary>
        private static SqlBinary Rectangle => PolyederFunction.CreatePicture("0,0,2,0,2,3,0,3");

        /// <summary>
        /// Serializes the 16 given doubles as a matrix blob, row-major, with translation in
        /// elements 3, 7 and 11.
        /// </summary>
        private static SqlBinary Matrix(params double[] values) => new SqlBinary(DeserializeVarbinaryMax.SerializeMatrix(values));

        [Fact]
        public void CreatePicture_BuildsOneClosedFlatFace()
        {
            var p = DeserializeVarbinaryMax.DeserializePolyeder(Rectangle.Value, BinaryCompress.ProtoBuf);

            Assert.Equal("4;4;1", p.CompareKey);
            // The first edge runs from the last point back to the first.
            Assert.Equal(new[] { 4, 1 }, new[] { p.edge[0].begin, p.edge[0].end });
            Assert.Equal(new[] { 1, 2, 3, 4 }, p.face[0].Edges_L);
            // An empty coordinate list gives SqlBinary.Null rather than an empty polyeder.
            Assert.True(PolyederFunction.CreatePicture("").IsNull);
            // Two points make no face.
            var line = DeserializeVarbinaryMax.DeserializePolyeder(PolyederFunction.CreatePicture("0,0,1.5,0").Value, BinaryCompress.ProtoBuf);
            Assert.Equal("2;0;0", line.CompareKey);
            Assert.Equal(1.5, line.point[1].X);
        }

        [Fact]
        public void TranslationMatrix_AndMatrixValue()
        {
            var matrix = CreateMatrix.DefineMatrixByTranslation(2, 5, -1);

            // Elements 0 and 15 are 1, and the offsets 2, 5 and -1 sit at 3, 7 and 11.
            Assert.Equal(new[] { 1.0, 2, 5, -1, 1 }, new[] { 0, 3, 7, 11, 15 }.Select(i => CreateMatrix.GetMatrixValue(matrix, i).Value));
            Assert.Equal(0, CreateMatrix.GetMatrixValue(matrix, 1).Value);
            Assert.True(CreateMatrix.GetMatrixValue(SqlBinary.Null, 0).IsNull);
        }

        [Fact]
        public void Extents_AreThoseOfTheTransformedShape()
        {
            var moved = CreateMatrix.DefineMatrixByTranslation(10, 20, 30);
            // Extents are sizes, not positions: moving by (10, 20, 30) leaves 2, 3 and 0 for the
            // flat rectangle.
            Assert.Equal(2, PolyederBox.X(Rectangle, ProtoBuf, moved, SqlBinary.Null).Value);
            Assert.Equal(3, PolyederBox.Y(Rectangle, ProtoBuf, moved, SqlBinary.Null).Value);
            Assert.Equal(0, PolyederBox.Z(Rectangle, ProtoBuf, moved, SqlBinary.Null).Value);

            SqlDouble x = 0, y = 0, z = 0;
            // XYZ returns a status, 0 here, and writes all three extents through the ref
            // arguments.
            Assert.Equal(0, PolyederBox.XYZ(Rectangle, ProtoBuf, moved, SqlBinary.Null, ref x, ref y, ref z).Value);
            Assert.Equal(new[] { 2.0, 3, 0 }, new[] { x.Value, y.Value, z.Value });
        }

        [Fact]
        public void Extents_ApplyMatrixPUBeforeMatrix()
        {
            // matrix turns by 90 degrees about z, matrixPU stretches x by 2: stretched first, the
            // 2 x 3 rectangle becomes 4 x 3 and then, turned, 3 x 4.
            var turn = Matrix(0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
            var stretch = Matrix(2, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

            // Turn maps (x, y) to (-y, x): after the stretch, the 4 x 3 box turns into 3 wide by 4
            // tall.
            Assert.Equal(3, PolyederBox.X(Rectangle, ProtoBuf, turn, stretch).Value);
            Assert.Equal(4, PolyederBox.Y(Rectangle, ProtoBuf, turn, stretch).Value);
            // With the roles swapped, the turn comes first, 2 x 3 becomes 3 x 2, and the stretch
            // doubles x to 6.
            Assert.Equal(6, PolyederBox.X(Rectangle, ProtoBuf, stretch, turn).Value);
        }

        [Fact]
        public void SqlNullInputs_GiveSqlNull()
        {
            Assert.True(PolyederBox.X(SqlBinary.Null, ProtoBuf, Identity, SqlBinary.Null).IsNull);
            // A null main matrix gives null even for a valid blob; of the two matrices, only
            // matrixPU may be null.
            Assert.True(PolyederBox.Y(Rectangle, ProtoBuf, SqlBinary.Null, SqlBinary.Null).IsNull);
            Assert.True(PolyederBox.Z(SqlBinary.Null, ProtoBuf, Identity, SqlBinary.Null).IsNull);
            SqlDouble x = 1, y = 1, z = 1;
            // XYZ signals the null matrix by returning -1 and setting all three ref values to
            // SqlNull, overwriting the 1s passed in.
            Assert.Equal(-1, PolyederBox.XYZ(Rectangle, ProtoBuf, SqlBinary.Null, SqlBinary.Null, ref x, ref y, ref z).Value);
            Assert.True(x.IsNull && y.IsNull && z.IsNull);
            Assert.True(PolyederBox.GetLengthLinieFixture(Rectangle, ProtoBuf, SqlGuid.Null).IsNull);
            Assert.True(PolyederBox.GetAreaSurfaceFixture(SqlBinary.Null, ProtoBuf, AreaFixture).IsNull);
            Assert.True(PolyederBox.GetCountOfPolyederPoints(SqlBinary.Null, ProtoBuf).IsNull);
            // A null count or index gives null even when the bytes are present.
            Assert.True(PolyederBox.GetGuidFromBinaryStream(new SqlBinary(new byte[16]), SqlInt32.Null, 0).IsNull);
            Assert.True(PolyederBox.GetDoubleFromBinaryStream(SqlBinary.Null, 1, 0).IsNull);
            Assert.True(PolyederBox.GetDoubleFromBinaryStreamCat(new SqlBinary(new byte[8]), SqlInt32.Null).IsNull);
        }

        [Fact]
        public void FixtureLineLength_SumsEdgesOfLineModelsOfTheLineTypes()
        {
            var p = new CBaseElementPolyeder();
            p.point.AddRange(new[] { new CElementPoint(0, 0, 0), new CElementPoint(3, 4, 0), new CElementPoint(3, 4, 2) });
            p.edge.Add(new CElementEdge(1, 2));
            p.edge.Add(new CElementEdge(2, 3));
            // Three points and two edges, no faces: a line model.
            var lines = new SqlBinary(DeserializeVarbinaryMax.SerializePolyeder(p, BinaryCompress.ProtoBuf));

            // Edges of length 5, from (0,0,0) to (3,4,0), and 2, up to z = 2, sum to 7; compared
            // to nine decimals.
            Assert.Equal(7, PolyederBox.GetLengthLinieFixture(lines, ProtoBuf, LineFixture).Value, 9);
            // A second GUID is also accepted as a line type.
            Assert.Equal(7, PolyederBox.GetLengthLinieFixture(lines, ProtoBuf, new SqlGuid("c1e96e40-87bc-4d86-9866-4616f2f16a9b")).Value, 9);
            Assert.True(PolyederBox.GetLengthLinieFixture(lines, ProtoBuf, AreaFixture).IsNull);
            // A model with faces is no line model.
            Assert.True(PolyederBox.GetLengthLinieFixture(Rectangle, ProtoBuf, LineFixture).IsNull);
        }

        [Fact]
        public void FixtureSurfaceArea_SumsFaceAreasOfTheSurfaceTypes()
        {
            Assert.Equal(6, PolyederBox.GetAreaSurfaceFixture(Rectangle, ProtoBuf, AreaFixture).Value, 9);
            Assert.Equal(6, PolyederBox.GetAreaSurfaceFixture(Rectangle, ProtoBuf, new SqlGuid("cf5fe669-2a84-4e5c-bffe-5b8bb987909b")).Value, 9);
            Assert.True(PolyederBox.GetAreaSurfaceFixture(Rectangle, ProtoBuf, LineFixture).IsNull);
            // A two-point picture has no face, so it gives no area.
            Assert.True(PolyederBox.GetAreaSurfaceFixture(PolyederFunction.CreatePicture("0,0,1,1"), ProtoBuf, AreaFixture).IsNull);

            // A face that walks its edges backwards (negative entries) has the same area.
            var p = DeserializeVarbinaryMax.DeserializePolyeder(Rectangle.Value, BinaryCompress.ProtoBuf);
            // The same edges in reverse order and negated.
            p.face[0].Edges_L = new[] { -4, -3, -2, -1 }.ToList();
            var reversed = new SqlBinary(DeserializeVarbinaryMax.SerializePolyeder(p, BinaryCompress.ProtoBuf));
            // The area is again 6, not a negative value.
            Assert.Equal(6, PolyederBox.GetAreaSurfaceFixture(reversed, ProtoBuf, AreaFixture).Value, 9);
        }

        [Fact]
        public void PointCount_OfTheStoredPolyeder()
        {
            Assert.Equal(4, PolyederBox.GetCountOfPolyederPoints(Rectangle, ProtoBuf).Value);
        }

        [Fact]
        public void CompressByte_SelectsTheStoredFormat()
        {
            var p = DeserializeVarbinaryMax.DeserializePolyeder(Rectangle.Value, BinaryCompress.ProtoBuf);
            var gzip = new SqlBinary(DeserializeVarbinaryMax.SerializePolyeder(p, BinaryCompress.GZipStream));
            var plain = new SqlBinary(DeserializeVarbinaryMax.SerializePolyeder(p, BinaryCompress.Default));

            // Format byte 1 reads the GZip blob, and a null byte reads the uncompressed Default
            // form.
            Assert.Equal(4, PolyederBox.GetCountOfPolyederPoints(gzip, new SqlByte(1)).Value);
            Assert.Equal(4, PolyederBox.GetCountOfPolyederPoints(plain, SqlByte.Null).Value);
            Assert.Equal("4;4;1", DeserializeVarbinaryMax.DeserializePolyeder(gzip.Value, (byte)1).CompareKey);
            // Byte 2 is the ProtoBuf form that CreatePicture writes.
            Assert.Equal("4;4;1", DeserializeVarbinaryMax.DeserializePolyeder(Rectangle.Value, (byte)2).CompareKey);
            // Bytes 0 and 3 name no form and throw ArgumentException, even on a blob that a valid
            // byte would read.
            Assert.Throws<ArgumentException>(() => DeserializeVarbinaryMax.DeserializePolyeder(plain.Value, (byte)0));
            Assert.Throws<ArgumentException>(() => DeserializeVarbinaryMax.DeserializePolyeder(plain.Value, (byte)3));
        }

        [Fact]
        public void BinaryStreams_GuidAndDoubleByIndexInRange()
        {
            var guids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            // Sixteen bytes per GUID, back to back.
            var guidStream = new SqlBinary(guids.SelectMany(g => g.ToByteArray()).ToArray());
            Assert.Equal(guids[1], PolyederBox.GetGuidFromBinaryStream(guidStream, 2, 1).Value);
            // Indexes run from 0 to count - 1; 2 and -1 give null, as does a negative count.
            Assert.True(PolyederBox.GetGuidFromBinaryStream(guidStream, 2, 2).IsNull);
            Assert.True(PolyederBox.GetGuidFromBinaryStream(guidStream, 2, -1).IsNull);
            Assert.True(PolyederBox.GetGuidFromBinaryStream(guidStream, -1, 0).IsNull);

            var doubles = new SqlBinary(DeserializeVarbinaryMax.SerializeDoubleArray(new[] { 1.5, -2.25, 3 }, 3));
            Assert.Equal(-2.25, PolyederBox.GetDoubleFromBinaryStream(doubles, 3, 1).Value);
            // Index 3 equals the count of three and is out of range.
            Assert.True(PolyederBox.GetDoubleFromBinaryStream(doubles, 3, 3).IsNull);
            Assert.True(PolyederBox.GetDoubleFromBinaryStream(doubles, -1, 0).IsNull);

            // The concatenated form: the doubles, then a 4-byte integer that is not a value.
            var cat = new SqlBinary(DeserializeVarbinaryMax.SerializeDoubleArray(new[] { 1.5, -2.25 }, 2).Concat(BitConverter.GetBytes(7)).ToArray());
            // BitConverter.GetBytes(7) adds four bytes after the two doubles; index 2 would fall
            // on them and gives null, so only indexes 0 and 1 are values.
            Assert.Equal(-2.25, PolyederBox.GetDoubleFromBinaryStreamCat(cat, 1).Value);
            Assert.True(PolyederBox.GetDoubleFromBinaryStreamCat(cat, 2).IsNull);
            Assert.True(PolyederBox.GetDoubleFromBinaryStreamCat(cat, -1).IsNull);
        }

        [Fact]
        public void PolyederAddition_MergesBothShapesEachWithItsMatrix()
        {
            var moved = CreateMatrix.DefineMatrixByTranslation(1, 2, 3);
            // The first picture stays in place with no matrix; the second is moved by (1, 2, 3)
            // before merging.
            var sum = PolyederFunction.PolyederAddition(Rectangle, ProtoBuf, SqlBinary.Null, Rectangle, ProtoBuf, moved);
            var p = DeserializeVarbinaryMax.DeserializePolyeder(sum.Value, BinaryCompress.ProtoBuf);

            Assert.Equal("8;8;2", p.CompareKey);
            // The second picture's first edge (4, 1) becomes (8, 5), with its point numbers
            // shifted by 4, and its face now lists edges 5-8.
            Assert.Equal(new[] { 8, 5 }, new[] { p.edge[4].begin, p.edge[4].end });
            Assert.Equal(new[] { 5, 6, 7, 8 }, p.face[1].Edges_L);
            // One rectangle lies at z = 0 and the other at z = 3, so the depth is 3; Identity is
            // passed because a null main matrix gives null.
            Assert.Equal(3, PolyederBox.Z(sum, ProtoBuf, Identity, SqlBinary.Null).Value);

            // Without a second picture the first comes back alone, transformed, always as ProtoBuf.
            var plain = new SqlBinary(DeserializeVarbinaryMax.SerializePolyeder(p, BinaryCompress.Default));
            // The merged shape, stored uncompressed and read with a null format byte, is moved by
            // (1, 2, 3) again with no second picture.
            var alone = PolyederFunction.PolyederAddition(plain, SqlByte.Null, moved, SqlBinary.Null, SqlByte.Null, SqlBinary.Null);
            var q = DeserializeVarbinaryMax.DeserializePolyeder(alone.Value, BinaryCompress.ProtoBuf);
            Assert.Equal("8;8;2", q.CompareKey);
            // Point 8 came from the moved rectangle at z = 3 and is moved by 3 again, to 6.
            Assert.Equal(6, q.point[7].Z);
        }

        [Fact]
        public void TessellationSizes_FollowTheFaceCount()
        {
            int vertices = 0, indexes = 0;
            // For six faces: 864 = 6 × 144 and 576 = 6 × 96, returned through the ref arguments.
            PolyederFunction.TessellationArrayDimensions(6, ref vertices, ref indexes);
            Assert.Equal((864, 576), (vertices, indexes));
        }

        [Fact]
        public void MatrixProduct_IsLeftTimesRight()
        {
            var translate = new double[] { 1, 0, 0, 5, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            var scale = new double[] { 2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 1 };

            // scale × translate: row 0 of scale, (2, 0, 0, 0), times column 3 of translate, (5, 0,
            // 0, 1), gives 10, so the translation is scaled.
            Assert.Equal(10, BaseMatrix.Multiply(scale, translate)[3]);
            // translate × scale: (1, 0, 0, 5) times (0, 0, 0, 1) gives 5, so the order of the
            // arguments matters.
            Assert.Equal(5, BaseMatrix.Multiply(translate, scale)[3]);
            // Element 5 is row 1 times column 1: 1 × 2 = 2.
            Assert.Equal(2, BaseMatrix.Multiply(translate, scale)[5]);
        }
    }
}
