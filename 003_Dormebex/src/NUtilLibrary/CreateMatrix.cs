/*
 * Builds 4x4 translation matrices as SQL binary values and reads single entries back, with
 * DeserializeVarbinaryMax converting between the double array and the bytes.
 */
using System.Data.SqlTypes;

namespace Dormebex.NUtilLibrary
{
    public class CreateMatrix
    {
        public static SqlBinary DefineMatrixByTranslation(
            SqlDouble dx,
            SqlDouble dy,
            SqlDouble dz
        )
        {
            // Entries are listed row by row, so dx, dy and dz land at flat indexes 3, 7 and 11.
            return new SqlBinary(
                DeserializeVarbinaryMax.SerializeMatrix(
                    new double[]{
                        1, 0, 0, dx.Value,
                        0, 1, 0, dy.Value,
                        0, 0, 1, dz.Value,
                        0, 0, 0, 1
                    }
                )
            );
        }

        public static SqlDouble GetMatrixValue(
            SqlBinary matrix,
            SqlInt32 index
        )
        {
            if (matrix.IsNull)
            {
                return SqlDouble.Null;
            }

            // Index is zero-based over the flattened array, so index 7 returns dy.
            return (SqlDouble)DeserializeVarbinaryMax.DeserializeMatrix(matrix.Value)[index.Value];
        }
    }
}
