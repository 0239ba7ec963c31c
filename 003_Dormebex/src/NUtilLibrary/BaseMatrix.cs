/*
 * Multiplies two 4×4 matrices stored as flat arrays of 16 doubles, where index r*4+c is row r,
 * column c.
 */
namespace Dormebex.NUtilLibrary
{
		public class BaseMatrix
	{
		//*************************************************************************!
		//--- Name:	double[] BaseMatrix::Multiply(double[] left, double[] right)
		//--- Zweck: Multiplikation zweier 4x4-Matrizen
		//--- Feld: left Matrix 1
		//---		right Matrix 2
		//*************************************************************************!
		public static double[] Multiply(double[] left, double[] right)
		{
			// result[r*4+c] is the sum over k of left[r*4+k]*right[k*4+c]; for example result[1]
			// uses left[0..3] with right[1], right[5], right[9] and right[13]. Operand order
			// matters, and neither input is changed. An input shorter than 16 throws
			// IndexOutOfRangeException.
			double[] result = new double[16];
			result[0] =  left[0]*right[0] +  left[1]*right[4] + left[2]*right[8] + left[3]*right[12];
			result[4] = left[4]*right[0] +  left[5]*right[4] + left[6]*right[8] + left[7]*right[12];
			result[8] = left[8]*right[0] +  left[9]*right[4] + left[10]*right[8] + left[11]*right[12];
			result[12] = left[12]*right[0] +  left[13]*right[4] + left[14]*right[8] + left[15]*right[12];
			result[1] = left[0]*right[1] +  left[1]*right[5] + left[2]*right[9] + left[3]*right[13];
			result[5] = left[4]*right[1] +  left[5]*right[5] + left[6]*right[9] + left[7]*right[13];
			result[9] = left[8]*right[1] +  left[9]*right[5] + left[10]*right[9] + left[11]*right[13];
			result[13] = left[12]*right[1] +  left[13]*right[5] + left[14]*right[9] + left[15]*right[13];
			result[2] = left[0]*right[2] +  left[1]*right[6] + left[2]*right[10] + left[3]*right[14];
			result[6] = left[4]*right[2] +  left[5]*right[6] + left[6]*right[10] + left[7]*right[14];
			result[10] = left[8]*right[2] +  left[9]*right[6] + left[10]*right[10] + left[11]*right[14];
			result[14] = left[12]*right[2] +  left[13]*right[6] + left[14]*right[10] + left[15]*right[14];
			result[3] = left[0]*right[3] +  left[1]*right[7] + left[2]*right[11] + left[3]*right[15];
			result[7] = left[4]*right[3] +  left[5]*right[7] + left[6]*right[11] + left[7]*right[15];
			result[11] = left[8]*right[3] +  left[9]*right[7] + left[10]*right[11] + left[11]*right[15];
			result[15] = left[12]*right[3] +  left[13]*right[7] + left[14]*right[11] + left[15]*right[15];
			return result;
		}
	}
}
