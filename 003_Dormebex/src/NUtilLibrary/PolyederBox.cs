using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;


namespace Dormebex.NUtilLibrary
{
    /// <summary>
    /// Static entry points for SQL Server CLR functions that read a stored polyhedron or packed
    /// array and return one value. Every method returns SQL NULL rather than throwing when its
    /// required inputs are NULL.
    /// </summary>
    public class PolyederBox
    {

        /// <summary>
        /// Returns the X extent of the transformed bounding box. Only picture or matrix being NULL
        /// yields NULL. matrixPU is optional and compress falls back to none.
        /// </summary>
        public static SqlDouble X(SqlBinary picture, SqlByte compress, SqlBinary matrix, SqlBinary matrixPU)
        {
            // NULL nur zurückgeben, wenn entweder picture oder matrix NULL sind, analog ArchiCAD.
            if ((picture.IsNull) || (matrix.IsNull))
            {
                return SqlDouble.Null;
            }

            BinaryCompress fileCompression;
            if (!compress.IsNull)
            {
                // The byte is cast directly to the BinaryCompress member with that number.
                fileCompression = (BinaryCompress)compress.Value;
            }
            else
            {
                fileCompression = BinaryCompress.Default;
            }


            // bestimme das Extrema in Form der Min/MAX-Werte.
            CBaseElementPolyeder p = DeserializeVarbinaryMax.DeserializePolyeder(picture.Value, fileCompression);

            // transformiere das Extrema zum GDL-Ursprung.
            double[] m = DeserializeVarbinaryMax.DeserializeMatrix(matrix.Value);
            if (!matrixPU.IsNull)
            {
                // Matrix products are not commutative. m is applied first and then multiplied by
                // matrixPU. Swapping the operands gives a different transform.
                m = BaseMatrix.Multiply(m, DeserializeVarbinaryMax.DeserializeMatrix(matrixPU.Value));
            }

            // Points are transformed before the box is computed, so the extents are those of the
            // transformed shape. A rotation can change them, which would not happen if an
            // untransformed box were used.
            p.MultiplyWithMatrix(m);
            
            // da wir die Transformationsregel wissen, können wir max/min Punkt bestimmen.
            p.SetMinMaxBox();

            // X.
            return Math.Abs(p.MaxPoint.X - p.MinPoint.X);
        }



        /// <summary>
        /// Same as X, but returns the Y extent.
        /// </summary>
        public static SqlDouble Y(SqlBinary picture, SqlByte compress, SqlBinary matrix, SqlBinary matrixPU)
        {
            // NULL nur zurückgeben, wenn entweder picture oder matrix NULL sind, analog ArchiCAD.
            if ((picture.IsNull) || (matrix.IsNull))
            {
                return SqlDouble.Null;
            }

            BinaryCompress fileCompression;
            if (!compress.IsNull)
            {
                fileCompression = (BinaryCompress)compress.Value;
            }
            else
            {
                fileCompression = BinaryCompress.Default;
            }

            // bestimme das Extrema in Form der Min/MAX-Werte.
            CBaseElementPolyeder p = DeserializeVarbinaryMax.DeserializePolyeder(picture.Value, fileCompression);

            // transformiere das Extrema zum GDL-Ursprung.
            double[] m = DeserializeVarbinaryMax.DeserializeMatrix(matrix.Value);
            if (!matrixPU.IsNull)
            {
                m = BaseMatrix.Multiply(m, DeserializeVarbinaryMax.DeserializeMatrix(matrixPU.Value));
            }

            p.MultiplyWithMatrix(m);

            // da wir die Transformationsregel wissen, können wir max/min Punkt bestimmen.
            p.SetMinMaxBox();

            // Y.
            return Math.Abs(p.MaxPoint.Y - p.MinPoint.Y);
        }



        /// <summary>
        /// Same as X, but returns the Z extent.
        /// </summary>
        public static SqlDouble Z(SqlBinary picture, SqlByte compress, SqlBinary matrix, SqlBinary matrixPU)
        {
            // NULL nur zurückgeben, wenn entweder picture oder matrix NULL sind, analog ArchiCAD.
            if ((picture.IsNull) || (matrix.IsNull))
            {
                return SqlDouble.Null;
            }

            BinaryCompress fileCompression;
            if (!compress.IsNull)
            {
                fileCompression = (BinaryCompress)compress.Value;
            }
            else
            {
                fileCompression = BinaryCompress.Default;
            }


            // bestimme das Extrema in Form der Min/MAX-Werte.
            CBaseElementPolyeder p = DeserializeVarbinaryMax.DeserializePolyeder(picture.Value, fileCompression);

            // transformiere das Extrema zum GDL-Ursprung.
            double[] m = DeserializeVarbinaryMax.DeserializeMatrix(matrix.Value);
            if (!matrixPU.IsNull)
            {
                m = BaseMatrix.Multiply(m, DeserializeVarbinaryMax.DeserializeMatrix(matrixPU.Value));
            }

            p.MultiplyWithMatrix(m);

            // da wir die Transformationsregel wissen, können wir max/min Punkt bestimmen.
            p.SetMinMaxBox();

            // Z.
            return Math.Abs(p.MaxPoint.Z - p.MinPoint.Z);
        }



        /// <summary>
        /// Computes all three extents from a single deserialization and returns them through the
        /// ref parameters. The return value is -1 when picture or matrix is NULL and 0 otherwise.
        /// </summary>
        public static SqlInt32 XYZ(
            SqlBinary picture,
            SqlByte compress,
            SqlBinary matrix,
            SqlBinary matrixPU,
            ref SqlDouble x,
            ref SqlDouble y,
            ref SqlDouble z)
        {
            // NULL nur zurückgeben, wenn entweder picture oder matrix NULL sind, analog ArchiCAD.
            if ((picture.IsNull) || (matrix.IsNull))
            {
                x = SqlDouble.Null;
                y = SqlDouble.Null;
                z = SqlDouble.Null;

                // -1 lets the caller tell NULL input apart from a computed result, because x, y
                // and z are all NULL in that case.
                return -1;
            }

            SqlInt32 lRetVal = 0;

            BinaryCompress fileCompression;
            if (!compress.IsNull)
            {
                fileCompression = (BinaryCompress)compress.Value;
            }
            else
            {
                fileCompression = BinaryCompress.Default;
            }

            
            // bestimme das Extrema in Form der Min/MAX-Werte.
            CBaseElementPolyeder p = DeserializeVarbinaryMax.DeserializePolyeder(picture.Value, fileCompression);

            // transformiere das Extrema zum GDL-Ursprung.
            double[] m = DeserializeVarbinaryMax.DeserializeMatrix(matrix.Value);
            if (!matrixPU.IsNull)
            {
                m = BaseMatrix.Multiply(m, DeserializeVarbinaryMax.DeserializeMatrix(matrixPU.Value));
            }

            p.MultiplyWithMatrix(m);

            // da wir die Transformationsregel wissen, können wir max/min Punkt bestimmen.
            p.SetMinMaxBox();

            x = Math.Abs(p.MaxPoint.X - p.MinPoint.X);
            y = Math.Abs(p.MaxPoint.Y - p.MinPoint.Y);
            z = Math.Abs(p.MaxPoint.Z - p.MinPoint.Z);

            return lRetVal;
        }

        /// Funktion zur Berechnung der Gesamtlaenge der Linien einer Leitungsrinne
        public static SqlDouble GetLengthLinieFixture(SqlBinary picture, SqlByte compress, SqlGuid fixtureType)
        {
            // entweder arisse oder fixtureType sind NULL, nichts zu tun.
            if ((picture.IsNull) || (fixtureType.IsNull))
            {
                return SqlDouble.Null;
            }

            // gültige Fixtures.
            Guid fixtureTypeValue = fixtureType.Value;

            // Only these two fixture type GUIDs are measured. Any other type returns NULL without
            // reading the picture.
            if ((fixtureTypeValue != new Guid("e39bba01-07be-4223-b713-8b8a8fefbe01")) && 
                (fixtureTypeValue != new Guid("c1e96e40-87bc-4d86-9866-4616f2f16a9b")))
            {
                return SqlDouble.Null;
            }

            BinaryCompress fileCompression;
            if (!compress.IsNull)
            {
                fileCompression = (BinaryCompress)compress.Value;
            }
            else
            {
                fileCompression = BinaryCompress.Default;
            }

            // bestimme das Extrema in Form der Min/MAX-Werte.
            CBaseElementPolyeder p = DeserializeVarbinaryMax.DeserializePolyeder(picture.Value, fileCompression);

            // Funktionsrückgabe.
            double lengthLinieFixture = 0.0;

            // berechne die Gesamtlänge aller Linien, die im Modell existieren.
            // Leitungsrinne besteht nur aus Linien."
            if ((p.face.Count == 0) && (p.edge.Count > 0))
            {
                for (int i = 0; i < p.edge.Count; i++)
                {
                    // Edge begin and end are point numbers counted from 1, hence the minus 1.
                    CElementPoint a = p.point[p.edge[i].begin - 1];
                    CElementPoint b = p.point[p.edge[i].end - 1];

                    // Abstand zweier 3D-Punkte.
                    lengthLinieFixture += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
                }

                // The total is the sum of straight distances between edge endpoints, so shared
                // points are counted once per edge.
                return lengthLinieFixture;
            }

            // Reached when the model has faces or has no edges. Both cases give NULL, not 0.
            return SqlDouble.Null;
        }




        // Kreuzprodukt
        private static CElementPoint CrossProduct(CElementPoint P1, CElementPoint P2)
        {
            return new CElementPoint((P1.Y * P2.Z - P1.Z * P2.Y),
                                     (P1.Z * P2.X - P1.X * P2.Z),
                                     (P1.X * P2.Y - P1.Y * P2.X));
        }


        /// Funktion zur Berechnung der Gesamtflaeche der Flaechen des Modellcheckers
        public static SqlDouble GetAreaSurfaceFixture(SqlBinary picture, SqlByte compress, SqlGuid fixtureType)
        {
            // entweder arisse oder fixtureType sind NULL, nichts zu tun.
            if ((picture.IsNull) || (fixtureType.IsNull))
            {
                return SqlDouble.Null;
            }

            // gültige Fixtures.
            Guid fixtureTypeValue = fixtureType.Value ;
            
            // Only these two fixture type GUIDs are measured. Any other type returns NULL.
            if ((fixtureTypeValue != new Guid("827f36c3-1d6d-41cc-a97a-14b9bd4b925d")) &&
                (fixtureTypeValue != new Guid("cf5fe669-2a84-4e5c-bffe-5b8bb987909b")))
            {
                return SqlDouble.Null;
            }
            
            BinaryCompress fileCompression;
            if (!compress.IsNull)
            {
                fileCompression = (BinaryCompress)compress.Value;
            }
            else
            {
                fileCompression = BinaryCompress.Default;
            }

            // bestimme das Extrema in Form der Min/MAX-Werte.
            CBaseElementPolyeder p = DeserializeVarbinaryMax.DeserializePolyeder(picture.Value, fileCompression);

            // Funktionsrückgabe.
            double areaSurface = 0.0;

            // Flächennorale
            CElementPoint areaNorm = new CElementPoint(0.0, 0.0, 0.0);

            // berechne die Gesamtflächen.
            // Flächen des Modelschecker sind nur Sechsecke."
            if (p.face.Count > 0)
            {
                // für alle Flächen mit Kantenindizes.
                for (int faceIndex = 0; faceIndex < p.face.Count; faceIndex++)
                {
                    CElementFace face = p.face[faceIndex];

                    // The vector is reset for each face, so each face's area is its own length and
                    // faces with opposite normals do not cancel each other.
                    areaNorm = new CElementPoint(0.0, 0.0, 0.0);

                    // für alle Kanten der Fläche.
                    for (int edgeIndex = 0; edgeIndex < face.Count; edgeIndex++)
                    {
                        // falls die Kante negativ ist, behandeln wir diese wei eine Kante deren 
                        // Anfangs- und Endpunkt vertauschen sind. Ein ensprechender Anhang finden
                        // sie unter: https://stackoverflow.com/questions/6243161/polygon-area-including-negative-points

                        // Kante der Liste.
                        CElementEdge edge = p.edge[Math.Abs(face[edgeIndex]) - 1];

                        // Punkte der Kante.
                        CElementPoint a = p.point[edge.begin - 1];
                        CElementPoint b = p.point[edge.end - 1];

                        // A negative entry means the face walks this edge backwards. Swapping a
                        // and b keeps every edge of the loop in the same direction, so the cross
                        // products add up instead of cancelling.
                        if (face[edgeIndex] < 0)
                        {
                            CElementPoint swap = a;
                            a = b;
                            b = swap;
                        }

                        // Kreuzprodukt a X b
                        var crossProduct = CrossProduct(a, b);

                        // Addiere das Vektorprodukt der betrachteten Kante
                        areaNorm.X +=  crossProduct.X / 2;
                        // Half the sum of a×b over the edges is the face's vector area. For the
                        // unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0), the z parts are 0, 1, 1 and
                        // 0. Their sum of 2, halved, gives 1. The result only stops depending on
                        // the origin when the edges form a closed loop.
                        areaNorm.Y +=  crossProduct.Y / 2;
                        areaNorm.Z +=  crossProduct.Z / 2;
                    }

                    // Norm des Normalen-Vektors ist der Flächeninhalt der Fläche.
                    areaSurface += Math.Sqrt(areaNorm.X * areaNorm.X + areaNorm.Y * areaNorm.Y + areaNorm.Z * areaNorm.Z);
                }

                return areaSurface;
            }

            // A model without faces gives NULL rather than an area of 0.
            return SqlDouble.Null;
        }





        public static SqlInt32 GetCountOfPolyederPoints(SqlBinary picture, SqlByte compress)
        {
            // arisse ist NULL, nichts zu tun.
            if (picture.IsNull)
            {
                return SqlInt32.Null;
            }

            BinaryCompress fileCompression;
            if (!compress.IsNull)
            {
                fileCompression = (BinaryCompress)compress.Value;
            }
            else
            {
                fileCompression = BinaryCompress.Default;
            }

            // Counts the stored points without applying any matrix, since a transform does not
            // change the count.
            return DeserializeVarbinaryMax.DeserializePolyeder(picture.Value, fileCompression).point.Count;
        }


        public static SqlGuid GetGuidFromBinaryStream(SqlBinary guidArray, SqlInt32 count, SqlInt32 index)
        {
            // NULL ist bei Abspaltung immer der ForeignKey, nicht weiter behandeln.
            if ((guidArray.IsNull) || (count.IsNull) || (index.IsNull))
            {
                return SqlGuid.Null;
            }

            // NULL ist bei Abspaltung immer der ForeignKey, nicht weiter behandeln.
            if (count.Value < 0)
            {
                return SqlGuid.Null;
            }

            // UUid/Guid-Array holen
            Guid[] objectGuids = null;
            // count.Value is passed as the number of elements to read, and the array is
            // deserialized before index is checked.
            objectGuids = DeserializeVarbinaryMax.DeserializeGuidArray(guidArray.Value, count.Value);

            bool bCount = (index.Value > -1);
            // Valid indices run from 0 to count - 1. Anything outside that range gives NULL.
            if (!bCount || (index.Value >= count))
            {
                return SqlGuid.Null;
            }

            // The explicit SqlInt32-to-int conversion is safe here because index has already been
            // checked to be non-NULL and within range.
            return objectGuids[(int)index];
        }


        public static SqlDouble GetDoubleFromBinaryStream(SqlBinary doubleArray, SqlInt32 count, SqlInt32 index)
        {
            // NULL ist bei Abspaltung immer der ForeignKey, nicht weiter behandeln.
            if ((doubleArray.IsNull) || (count.IsNull) || (index.IsNull))
            {
                return SqlDouble.Null;
            }

            // NULL ist bei Abspaltung immer der ForeignKey, nicht weiter behandeln.
            if (count.Value < 0)
            {
                return SqlDouble.Null;
            }

            // Double-Array holen
            double[] doubles = null;
            // count.Value is passed as the number of elements to read, and the array is
            // deserialized before index is checked.
            doubles = DeserializeVarbinaryMax.DeserializeDoubleArray(doubleArray.Value, count.Value);

            bool bCount = (index.Value > -1);
            // Valid indices run from 0 to count - 1. Anything outside that range gives NULL.
            if (!bCount || (index.Value >= count))
            {
                return SqlDouble.Null;
            }

            return doubles[(int)index];
        }

        /// Diese Methode ist eine Optimierung für die Verwendung in einer MSSQL Computed Column.
        /// <summary>
        /// Gibt einen Double Wert zu einem bestimmten Index aus 
        /// einem BinaryStream konkateniert mit einem Integer zurück.
        /// Keine Batchfaehigkeit.
        /// Ungeeignet für second-order Domains.
        /// </summary>
        public static SqlDouble GetDoubleFromBinaryStreamCat(SqlBinary doubleArray, SqlInt32 index)
        {
            // NULL ist bei Abspaltung immer der ForeignKey, nicht weiter behandeln.
            if ((doubleArray.IsNull) || (index.IsNull))
            {
                return SqlDouble.Null;
            }

            // This variant needs no count, because the number of doubles comes from the byte
            // length.
            var doubles = new List<double>();
            double currentDouble = 0;

            var memoryStream = new MemoryStream(doubleArray.Value, false);

            // Reads whole 8-byte blocks only. A 20-byte value gives 2 doubles and leaves 4 bytes
            // for the integer block below.
            while ((memoryStream.Position + 8) <= memoryStream.Length)
            {
                int size = 8;
                byte[] byteArray = new byte[size];
                memoryStream.Read(byteArray, 0, size);
                // BitConverter uses the machine's byte order, so the stored bytes must be in that
                // same order.
                currentDouble = BitConverter.ToDouble(byteArray, 0);

                doubles.Add(currentDouble);
            }

            // Spare uns die Arbeit zu prüfen
            // ob noch 4 Bytes vohanden sind.
            if ((memoryStream.Position + 4) <= memoryStream.Length)
            {
                int size = 4;
                byte[] byteArray = new byte[size];
                memoryStream.Read(byteArray, 0, size);
                BitConverter.ToInt32(byteArray, 0);
            }

            // The index is checked against the doubles actually read, so a short buffer gives NULL
            // instead of an exception.
            if ((index.Value > -1) && (index.Value < doubles.Count))
            {
                return doubles[(int)index];
            }

            return SqlDouble.Null;
        }
    }
}
