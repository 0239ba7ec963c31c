// Does the SQL Server host's part for Dormebex: builds SqlTypes values from the command line, calls
// the CLR functions the way a query would, and prints each result. log4net is configured here as
// the host configures it.
// Usage: mono Dormebex.Example.exe "x1,y1,x2,y2,..." dx dy dz
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Reflection;
using Dormebex.NBase;
using Dormebex.NUtilLibrary;
using log4net;
using log4net.Config;

internal static class Program
{
    // A fixture type whose surfaces GetAreaSurfaceFixture measures.
    private static readonly SqlGuid AreaFixtureType = new SqlGuid("827f36c3-1d6d-41cc-a97a-14b9bd4b925d");

    private static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("Usage: Dormebex.Example \"x1,y1,x2,y2,...\" dx dy dz");
            return 2;
        }
        BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
        var log = new CollisionLogHelperClass();

        double Arg(int i) => double.Parse(args[i], CultureInfo.InvariantCulture);
        var picture = PolyederFunction.CreatePicture(args[0]);
        var compress = new SqlByte((byte)BinaryCompress.ProtoBuf);
        var matrix = CreateMatrix.DefineMatrixByTranslation(Arg(1), Arg(2), Arg(3));
        log.InfoFormat("Picture of {0} bytes from \"{1}\"", picture.IsNull ? 0 : picture.Length, args[0]);

        Console.WriteLine("CreatePicture: {0}", picture.IsNull ? "NULL" : picture.Length + " bytes");
        Console.WriteLine("DefineMatrixByTranslation: {0} bytes", matrix.Length);
        Console.WriteLine("GetMatrixValue(3, 7, 11): {0}, {1}, {2}",
            CreateMatrix.GetMatrixValue(matrix, 3), CreateMatrix.GetMatrixValue(matrix, 7), CreateMatrix.GetMatrixValue(matrix, 11));
        Console.WriteLine("X, Y, Z: {0}, {1}, {2}",
            PolyederBox.X(picture, compress, matrix, SqlBinary.Null),
            PolyederBox.Y(picture, compress, matrix, SqlBinary.Null),
            PolyederBox.Z(picture, compress, matrix, SqlBinary.Null));
        SqlDouble x = 0, y = 0, z = 0;
        var result = PolyederBox.XYZ(picture, compress, matrix, SqlBinary.Null, ref x, ref y, ref z);
        Console.WriteLine("XYZ: {0} ({1}, {2}, {3})", result, x, y, z);
        Console.WriteLine("GetCountOfPolyederPoints: {0}", PolyederBox.GetCountOfPolyederPoints(picture, compress));
        Console.WriteLine("GetAreaSurfaceFixture: {0}", PolyederBox.GetAreaSurfaceFixture(picture, compress, AreaFixtureType));

        // The picture added to itself moved by the translation: a second face beside the first.
        var sum = PolyederFunction.PolyederAddition(picture, compress, SqlBinary.Null, picture, compress, matrix);
        var identity = CreateMatrix.DefineMatrixByTranslation(0, 0, 0);
        Console.WriteLine("PolyederAddition: {0} points, extents {1} x {2}, area {3}",
            PolyederBox.GetCountOfPolyederPoints(sum, compress),
            PolyederBox.X(sum, compress, identity, SqlBinary.Null),
            PolyederBox.Y(sum, compress, identity, SqlBinary.Null),
            PolyederBox.GetAreaSurfaceFixture(sum, compress, AreaFixtureType));
        return 0;
    }
}
