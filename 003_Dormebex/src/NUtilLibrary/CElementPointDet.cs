/*
 * Provides list types for points and polygons, and a point type that rounds each coordinate to
 * precisionDet decimal places whenever it is set.
 */
using System;
using System.Collections.Generic;

namespace Dormebex.NUtilLibrary
{
	public class ListCElementPoint : List<CElementPoint>
	{
		public ListCElementPoint()
		{
		}
	}

	public class ListCElementPolygons : List<CPolygonWithInfo>
	{
		public ListCElementPolygons()
		{
		}
	}

	/// <summary>
	/// Punkt, dessen Koordinaten auf precisionDet Nachkommastellen gerundet werden.
	/// </summary>
	[Serializable()]
	public class CElementPointDet : CElementPoint
	{
		[NonSerialized]
		public static readonly int precisionDet = 7;

		public CElementPointDet()
		{
		}

		/// <summary>
		/// Assigns through the overridden setters, so the constructor arguments are rounded too.
		/// </summary>
		public CElementPointDet(double x0, double y0, double z0)
		{
			X = x0;
			Y = y0;
			Z = z0;
		}

		public CElementPointDet(CElementPointDet x0)
		{
			X = x0.X;
			Y = x0.Y;
			Z = x0.Z;
		}

		public override double X
		{
			get { return x; }
			// Math.Round's default rounds ties to the even digit; 1.23456789 is stored as
			// 1.2345679.
			set { x = Math.Round(value, precisionDet); }
		}

		public override double Y
		{
			get { return y; }
			set { y = Math.Round(value, precisionDet); }
		}

		public override double Z
		{
			get { return z; }
			set { z = Math.Round(value, precisionDet); }
		}

		public override object Clone()
		{
			return new CElementPointDet(X, Y, Z);
		}
	}
}
