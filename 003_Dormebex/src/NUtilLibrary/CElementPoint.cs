/*
 * Represents a 3D point or vector whose coordinates are rounded to three decimals by the X, Y and
 * Z setters. It provides tolerance-based equality, distances, bounding-box helpers and an affine
 * transform. The constructors, MinPoint, MaxPoint and MultiplyWithMatrix all write through the
 * setters, so their results are rounded. SetMinPoint and SetMaxPoint assign the fields directly.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Diagnostics;

using Dormebex.NUtilLibrary;
#endregion

namespace Dormebex.NUtilLibrary
{
	[Serializable]
	[DebuggerDisplay("X= {X}; Y= {Y}; Z= {Z}")]
	public class CElementPoint : ICloneable
	{
		#region Private fields

        /// <summary>
        /// Tolerance applied to each coordinate by Equals and to the dot product by EqualVector.
        /// </summary>
        [NonSerialized]
        static public readonly double precision = 0.001; 

		protected	double	x;
		protected	double	y;
		protected	double	z;
		#endregion

		#region Public properties
		public virtual double X
		{	
			get { return this.x; }
			// Stores the value rounded to three decimals, so 1.23456 is kept as 1.235.
			set { this.x = Math.Round(value, 3); }
		}
		
		public virtual double Y
		{	
			get { return this.y; }
			set { this.y = Math.Round(value, 3); }
		}
		
		public virtual double Z
		{	
			get { return this.z; }
			set { this.z = Math.Round(value, 3); }
		}
		#endregion

		#region	Constructors
		public	CElementPoint (double x0, double y0, double z0)
		{
			this.X = x0;
			this.Y = y0;
			this.Z = z0;
		}

		public	CElementPoint (CElementPoint x0)
		{
			this.X = x0.X;
			this.Y = x0.Y;
			this.Z = x0.Z;
		}

		public	CElementPoint ()
		{
			this.X	= 0;
			this.Y	= 0;
			this.Z	= 0;
		}
		#endregion

		#region Public methods

        /// <summary>
        /// ICloneable callers reach this explicit implementation, not the virtual Clone, so
        /// overriding Clone in a subclass does not change what they receive.
        /// </summary>
        object ICloneable.Clone()
        {
            return new CElementPoint(this.X, this.Y, this.Z);            
        }


		public virtual object Clone()
		{
            return new CElementPoint(this.X, this.Y, this.Z);
		}
		
        public override int GetHashCode()
        {
            return this.X.GetHashCode() ^ this.Y.GetHashCode() * 397 ^ this.Z.GetHashCode() * 31;
        }

		public bool EqualVector(CElementPoint vector)
		{
			// The class defines no == operator, so this is a reference comparison.
			if (this == vector)
				return true;
			if (vector == null)
				return false;

			// Tests whether the absolute dot product is within precision of 1. For unit-length
			// vectors this holds when they are parallel or opposite: (1,0,0) against (-1,0,0)
			// gives |-1| = 1, which is true.
			return (Math.Abs( Math.Abs(this.x * vector.X + this.y * vector.Y + this.z * vector.Z) - 1 ) < CElementPoint.precision);
		}

		static public double GetLength(CElementPoint p1, CElementPoint p2)
		{
			// The same reference, including both null, gives 0. Exactly one null gives -1 instead
			// of a distance.
			if (p1 == p2)
				return 0;
			if (p1 == null || p2 == null)
				return -1;
			return Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y) + (p2.Z - p1.Z) * (p2.Z - p1.Z) );
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (! (obj is CElementPoint) )
				return false;
			
			CElementPoint p = obj as CElementPoint;
			
			if ((object)this == (object)p)
				return true;
			
			// Each axis may differ by up to precision, so X values 1.000 and 1.002 make the points
			// unequal.
			if (Math.Abs( this.X - p.X) > CElementPoint.precision)
				return false;
			
			if (Math.Abs( this.Y - p.Y) > CElementPoint.precision)
				return false;
			
			if (Math.Abs( this.Z - p.Z) > CElementPoint.precision)
				return false;
			
			return true;
		}

		public double DistanceTo(CElementPoint point)
		{
			// Unlike GetLength, there is no null check, so a null point throws.
			double dx = this.x - point.X;
			double dy = this.y - point.Y;
			double dz = this.z - point.Z;
			return Math.Sqrt(dx * dx + dy * dy + dz * dz);
		}

		/// <summary>
		/// Lowers each coordinate to the other point's value where that is smaller, growing a
		/// bounding-box minimum in place.
		/// </summary>
		public	void	SetMinPoint (CElementPoint point)
		{
			if (point.X < this.x)
				this.x = point.X;
			if (point.Y < this.y)
				this.y = point.Y;
			if (point.Z < this.z)
				this.z = point.Z;
		}

		public	void	SetMaxPoint (CElementPoint point)
		{
			if (point.X > this.x)
				this.x = point.X;
			if (point.Y > this.y)
				this.y = point.Y;
			if (point.Z > this.z)
				this.z = point.Z;
		}

		static public	CElementPoint	MinPoint (List<CElementPoint> points)
		{
			// An empty list yields the origin. Otherwise the loop starts from a copy of the first
			// point, so no list element is changed.
			if (points.Count == 0)
				return new CElementPoint (0, 0, 0);
			
			CElementPoint	minpoint = new CElementPoint (points[0]);
			foreach (CElementPoint	point in points)
			{
				minpoint.X = (point.X < minpoint.X) ? point.X : minpoint.X;
				minpoint.Y = (point.Y < minpoint.Y) ? point.Y : minpoint.Y;
				minpoint.Z = (point.Z < minpoint.Z) ? point.Z : minpoint.Z;
			}
			return minpoint;
		}

		static public	CElementPoint	MaxPoint (List<CElementPoint> points)
		{
			if (points.Count == 0)
				return new CElementPoint (0, 0, 0);
			
			CElementPoint	maxpoint = new CElementPoint (points[0]);
			foreach (CElementPoint	point in points)
			{
				maxpoint.X = (point.X > maxpoint.X) ? point.X : maxpoint.X;
				maxpoint.Y = (point.Y > maxpoint.Y) ? point.Y : maxpoint.Y;
				maxpoint.Z = (point.Z > maxpoint.Z) ? point.Z : maxpoint.Z;
			}
			return maxpoint;
		}

        public virtual void MultiplyWithMatrix(double[] values)
        {
            if (values == null)
                return;

            // The first twelve entries are read row-major as a 3x4 affine matrix. For example,
            // {1,0,0,5, 0,1,0,0, 0,0,1,0} moves the point 5 along X.
            double m11 = values[0];
            double m12 = values[1];
            double m13 = values[2];
            double m14 = values[3];

            double m21 = values[4];
            double m22 = values[5];
            double m23 = values[6];
            double m24 = values[7];

            double m31 = values[8];
            double m32 = values[9];
            double m33 = values[10];
            double m34 = values[11];

            // The original coordinates are captured first, because each setter below overwrites a
            // value the later rows still need.
            double x = this.X;
            double y = this.Y;
            double z = this.Z;

            this.X = m11 * x + m12 * y + m13 * z + m14;
            this.Y = m21 * x + m22 * y + m23 * z + m24;
            this.Z = m31 * x + m32 * y + m33 * z + m34;
        }
		#endregion
	}
}
