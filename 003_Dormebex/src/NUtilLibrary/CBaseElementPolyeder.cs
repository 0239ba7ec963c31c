using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Dormebex.NUtilLibrary
{
	/// <summary>
	/// Zusammenfassung für CBaseElementPolyeder.
	/// </summary>
	/// <remarks>
	/// <para> ModificationHistory:
	/// <list type="bullet">
	/// <item date="18.02.2009">
	///		<description> Guid: Funktion doUpdateGUID und createNewGUID eingebaut</description>
	///		<see cref="T:Dormebex.NUtilLibrary.CBaseElementPolyeder"/>
	///	</item>
	/// <item date="21.03.2006">
	///		<description> Radius und Bendingrolle wurden aus CElementPolyeder hierher umgelegt. Dies musste so gemacht werden,
	///		weil auch CPolySampleAniObject diese Userdefineten Attribute braucht. Um diese Funktionalität wurde auch 
	///		CBaseElementPolyeder erweitert.</description>
	///		<see cref="T:Dormebex.NUtilLibrary.CBaseElementPolyeder"/>
	///	</item>
	/// <item date="17.07.2006">
	///		<description> Bei Einlesen von streckenorientierter Bewehrung ist es wichtig, daß wir mehrere
	///		Elemente vom Polyeder bekommen. Siehe <see cref="M:Dormebex.NUtilLibrary.CBaseElementPolyeder.CreateListOfBarsFromPolyeder"/>.</description>
	///		<see cref="M:Dormebex.NUtilLibrary.CBaseElementPolyeder.CreateListOfBarsFromPolyeder"/>
	///	</item>
	/// </list>
	/// </para></remarks>
	[Serializable]
	[DebuggerDisplay("Type= {type}")]
	public class CBaseElementPolyeder : ICloneable
	{
		public List<CElementPoint> point = null;
		public List<CElementEdge> edge = null;
		public List<CElementFace> face = null;
		private CountArray m_Radius;
		private CountArray m_Bendingrolle;

		[NonSerialized] public CElementPoint MinPoint;  // Der Minpunkt der Boundingbox vom Polyeder
		[NonSerialized] public CElementPoint MaxPoint;  // Der Maxpunkt der Boundingbox vom Polyeder

		[XmlIgnore] public PolyederType type = PolyederType.Selectable | PolyederType.Transparent | PolyederType.Element;
        public Guid ID = Guid.Empty;

        /// <summary>
        /// CompareKey
        /// </summary>
        /// <value>CompareKey</value>
        public string CompareKey
		{
			// Counts of points, edges and faces joined as "points;edges;faces", e.g. "8;12;6".
			get { return point.Count+";"+edge.Count+";"+face.Count;}
		}


		/// <summary>
		/// Radius
		/// </summary>
		/// <value>Radius</value>
		public CountArray Radius
		{
			get	{return m_Radius;}
			set	{m_Radius = value;}
		}
	
		/// <summary>
		/// Bendingrolle
		/// </summary>
		/// <value>Bendingrolle</value>
		public CountArray Bendingrolle
		{
            get { return m_Bendingrolle; }
            set { m_Bendingrolle = value; }
		}

		public CBaseElementPolyeder()
		{
			point = new List<CElementPoint>();
			edge = new List<CElementEdge>();
			face = new List<CElementFace>();
			m_Radius = null;
			m_Bendingrolle = null;
			MinPoint = null;
			MaxPoint = null;
            type = PolyederType.Selectable | PolyederType.Transparent | PolyederType.Element;
		}


		/// <summary>
		/// Does polyeder stands for reinforcement
		/// </summary>
		/// <returns>
		/// <c>true</c> if if polyeder stands for reinforcement, otherwise <c>false</c>. 
		/// </returns>
		public bool IsRadius()
		{
			return m_Radius != null;
		}

		/// <summary>
		/// Requires Radius to be set.
		/// </summary>
		public bool AllDiameterAreEqual()
		{
			return m_Radius.AllObjectAreEqual();
		}

		public float GetRadius(int index)
		{
			if (m_Radius == null)
				return (float) 0.0;
			else
				return m_Radius.GetObject(index);
		}

		public void SetRadius(int index, float value)
		{
			// Values can only be overwritten once the array exists; use AddRadius first.
			if (m_Radius == null)
			{
				throw new InvalidOperationException();
			} 
			m_Radius.SetObject(index, value);
		}


		public void AddRadius(int count, float radius)
		{
			if (m_Radius == null)
				m_Radius = new CountArray();

			m_Radius.AddCountObject(count, radius);
		}


		public void AddRadius(float radius)
		{
			AddRadius(radius, false);
		}


		public void AddRadius(float radius, bool alwaysnew)
		{
			if (m_Radius == null)
				m_Radius = new CountArray();

			m_Radius.AddCountObject(radius, alwaysnew);
		}


		public void AddRadius(CountArray bnrl)
		{
			if (m_Radius == null)
				m_Radius = new CountArray();

			m_Radius.AddObjectList(bnrl);
		}


		public bool IsBendingrolle()
		{
			return m_Bendingrolle != null;
		}


		public bool AllBendinrolleAreEqual()
		{
			return m_Bendingrolle.AllObjectAreEqual();
		}		


		public float GetBendingrolle(int index)
		{
            // Magnitudes up to 0.001 are reported as 0.
            return m_Bendingrolle == null ? (float) 0.0 : Math.Abs(m_Bendingrolle.GetObject(index)) > 0.001f ? m_Bendingrolle.GetObject(index) : default(float);
		}

		public bool IsBendingRolleDefined()
		{
			// Undefined when the array is missing or empty, or when every entry equals a value
			// near zero.
			if (m_Bendingrolle == null || m_Bendingrolle.m_Counter.Count == 0)
				return false;

			bool equal = m_Bendingrolle.AllObjectAreEqual();

			if (equal)
			{
				double val = GetBendingrolle(0);
				if (Math.Abs(val) < 0.0001)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			return true;
		}

		public void AddBendingrolle(int count, float radius)
		{
			if (m_Bendingrolle == null)
				m_Bendingrolle = new CountArray();

			m_Bendingrolle.AddCountObject(count, radius);
		}


		public void AddBendingrolle(float radius)
		{
			AddBendingrolle(radius, false);
		}


		public void AddBendingrolle(float radius, bool alwaysnew)
		{
			if (m_Bendingrolle == null)
				m_Bendingrolle = new CountArray();

			m_Bendingrolle.AddCountObject(radius, alwaysnew);
		}

		public void AddBendingrolle(CountArray bnrl)
		{
			if (m_Bendingrolle == null)
				m_Bendingrolle = new CountArray();

			m_Bendingrolle.AddObjectList(bnrl);
		}

		/// <summary>
		/// Do we have a color information in polyeder
		/// </summary>
		public bool IsSpecialColorDefined()
		{
			return Radius != null && Radius.IsSpecialObject(-1) > -1;
		}	

		///<summary>
		///Bit0-7 = R
		///Bit8-15 =G
		///Bit16-23= B
		///Bit24-31= A
		///</summary>			

		/// <summary>
		/// Getter/Setter for special color
		/// Color is stored in Radius array
		/// </summary>
		public uint GetSpecialColor()
		{
			uint color=0;
			if (Radius != null)
			{
				color |= Convert.ToUInt32(Radius.GetSpecialObject(-1));
                color |= Convert.ToUInt32(Radius.GetSpecialObject(-2)) << 8;
                color |= Convert.ToUInt32(Radius.GetSpecialObject(-3)) << 16;
                color |= Convert.ToUInt32(Radius.GetSpecialObject(-4)) << 24;
			}
			return color;
		}

		public void SetSpecialColor(uint color)
		{
			// Creates the array if needed, so IsRadius() also becomes true after a colour is set.
			if (Radius == null) Radius = new CountArray();

			Radius.AddCountObject(-1, (float)(color & 0x000000FF));
            Radius.AddCountObject(-2, (float)((color & 0x0000FF00)>>8));
            Radius.AddCountObject(-3, (float)((color & 0x00FF0000)>>16));
            Radius.AddCountObject(-4, (float)((color & 0xFF000000)>>24));
		}

		public void CopySpecialColor(CountArray rd)
		{
			if (rd == null)
                return;

			// Replaces the whole Radius array, diameters included, with a copy of rd.
			Radius = (CountArray)rd.Clone();
		}

		/// <summary>
		/// This function will lighten the material color of the parent
		/// Modification of IsSpecialColorDefined, GetSpecialColor, SetSpecialColor
		/// </summary>
		public  void HalfSpecialColor()
		{
			//modification start for Lighten function
            if (IsSpecialColorDefined())
            {
                Radius.AddCountObject(-1, Lerp(Radius.GetSpecialObject(-1)));
                Radius.AddCountObject(-2, Lerp(Radius.GetSpecialObject(-2)));
                Radius.AddCountObject(-3, Lerp(Radius.GetSpecialObject(-3)));
                Radius.AddCountObject(-4, Radius.GetSpecialObject(-4)/2.0f);
            }

			//modification end for Lighten function

		}

		/// <summary>
		/// Getter/Setter for smoothing information
		/// Smoothing is stored in Radius array
		/// </summary>
		public bool IsSmoothingDefined()
		{
			return Radius != null && Radius.IsSpecialObject(-5) > -1;
		}	

		public bool GetSmoothing()
		{
			return Radius != null && Convert.ToBoolean(Radius.GetSpecialObject(-5));
		}

		public void SetSmoothing(bool smoothing)
		{
			if (m_Radius == null) m_Radius = new CountArray();
			Radius.AddCountObject(-5, Convert.ToSingle(smoothing));
		}

		#region Lerp-Function
		/// <summary>
		/// Moves a channel 75% of the way toward 127: 255 becomes 159 and 0 becomes 95.25.
		/// </summary>
		private float Lerp(float start) 
		{
		   float difference = 127-start;
		   float amountToLerp = difference*0.75f; 
		   return start+amountToLerp;
		}
		#endregion
		


		#region ICloneable Members


		/// <summary>
		/// Multipliziert die Matrix auf die Eckpunkte. Die Aenderung ist im Body 
		/// sofort sichtbar 
		/// </summary>
		/// <param name="values"> Matrix, values[16]</param>
		public virtual void MultiplyWithMatrix(double[] values)
		{
			if (values == null)
                return;

			// Only the first 12 values are read, as a row-major 3x4 affine matrix; values
			// therefore needs at least 12 elements. The last row of a 4x4 matrix is ignored.
			var m1 = values[0];
			var m2 = values[1];
			var m3 = values[2];
			var m4 = values[3];
			var m5 = values[4];
			var m6 = values[5];
			var m7 = values[6];
			var m8 = values[7];
			var m9 = values[8];
			var m10 = values[9];
			var m11 = values[10];
			var m12 = values[11];

			double erg1, erg2, erg3;

			for (var i = 0; i < point.Count; i++)
			{
                var p = point[i];
				erg1 = p.X;
                erg2 = p.Y;
                erg3 = p.Z;

                p.X = m1 * erg1 + m2 * erg2 + m3 * erg3 + m4;
                p.Y = m5 * erg1 + m6 * erg2 + m7 * erg3 + m8;
                p.Z = m9 * erg1 + m10 * erg2 + m11 * erg3 + m12;
			}

			// Clearing the box makes the next SetMinMaxBox() recompute it from the moved points.
			MinPoint = null;
			MaxPoint = null;
		}
		#endregion

		/// <summary>
		/// Deep copy that keeps the same ID. The bounding box is left null and is recomputed when
		/// needed.
		/// </summary>
		public object BaseClone()
		{
			var obj = new CBaseElementPolyeder();

			if (point != null)
			{
				obj.point.Capacity = point.Count;
				for (var i = 0; i < point.Count; i++)
					obj.point.Add((CElementPoint) point[i].Clone());
			}

			if (edge != null)
			{
				obj.edge.Capacity = edge.Count;
				for (var i = 0; i < edge.Count; i++)
					obj.edge.Add((CElementEdge) edge[i].Clone());
			}

			if (face != null)
			{
				obj.face.Capacity = face.Count;
				for (var i = 0; i < face.Count; i++)
					obj.face.Add((CElementFace) face[i].Clone());
			}

			obj.type = type;
			obj.ID = ID;
			if (m_Radius != null)
				obj.m_Radius = (CountArray) m_Radius.Clone();

			if (m_Bendingrolle != null)
				obj.m_Bendingrolle = (CountArray) m_Bendingrolle.Clone();

			obj.MinPoint = null;
			obj.MaxPoint = null;

			return obj;
		}

		/// <summary>
		/// Lists and CountArrays are shared, so changing points, edges, faces or radii on the copy
		/// also changes this instance.
		/// </summary>
		public object ShallowClone()
		{
			var obj = new CBaseElementPolyeder();
			obj.point = point;
			obj.edge = edge;
			obj.face = face;
			obj.type = type;
			obj.ID = ID;
			obj.m_Radius = m_Radius;
			obj.m_Bendingrolle = m_Bendingrolle;
			obj.MinPoint = null;
			obj.MaxPoint = null;

			return obj;
		}

		public virtual object Clone()
		{
			return BaseClone();
		}

		public override int GetHashCode()
		{
			// Built from the counts that == compares, so equal polyeders hash alike.
			return point.Count * 397 ^ edge.Count * 31 ^ face.Count;
		}

		public virtual void SetMinMaxBox(bool withReset)
		{
			if (withReset)
			{
				MinPoint = null;
				MaxPoint = null;
			}
			SetMinMaxBox();
		}

        public virtual void SetMinMaxBox()
        {
            // The box is cached: it is recomputed only when one of the two corners is null, so any
            // code that moves points must clear them.
            if (MinPoint != null && MaxPoint != null)
                return;

            MinPoint = CElementPoint.MinPoint(point);
            MaxPoint = CElementPoint.MaxPoint(point);
        }

		public static bool operator ==(CBaseElementPolyeder left, CBaseElementPolyeder right)
		{
			if (ReferenceEquals(left, right))
				return true;

			if ((object)left == null || (object)right == null)
				return false;

        	// Points and edges are compared in order; faces are compared only by count.
        	if (left.point.Count != right.point.Count || left.edge.Count != right.edge.Count ||
		        left.face.Count != right.face.Count)
		        return false;

		    for (var k = 0; k < left.point.Count; k++)
			{
		        if (!left.point[k].Equals(right.point[k]))
			        return false;
		    }

		    for (var k = 0; k < left.edge.Count; k++)
			{
				if (left.edge[k] != right.edge[k])
					return false;
			}

			return true;
		}


		public static bool operator !=(CBaseElementPolyeder left, CBaseElementPolyeder right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return (this == (obj as CBaseElementPolyeder));
		}


		/// <summary>
		/// Fügt dieses Polyeder zum angegebenen hinzu.
		/// </summary>
		/// <remarks>
		/// Zum aktuellen könnte Rückgabewert hinzugefügt werden.
		/// </remarks>
		/// <param name="polyeder">Polyeder, das hinzugefügt werden sollte.</param>
		public bool AddBasePolyeder(CBaseElementPolyeder polyeder)
		{
			var point_index = point.Count;
			var edge_index = edge.Count;
			// The merged polyeder takes over the type of the added one.
			type = polyeder.type;

			point.Capacity = point.Count + polyeder.point.Count;
			for (var j = 0; j < polyeder.point.Count; j++)
				point.Add((CElementPoint) polyeder.point[j].Clone());

			edge.Capacity = edge.Count + polyeder.edge.Count;
			for (var j = 0; j < polyeder.edge.Count; j++)
			{
				var edge1 = (CElementEdge) polyeder.edge[j].Clone();
				// Edge ends are 1-based point numbers whose sign gives direction, so only the
				// magnitude is shifted. With 4 existing points, (-2,3) becomes (-6,7). Face
				// entries are shifted by the old edge count in the same way.
				edge1.begin = Math.Sign(edge1.begin)*(Math.Abs(edge1.begin) + point_index);
				edge1.end = Math.Sign(edge1.end)*(Math.Abs(edge1.end) + point_index);
				edge.Add(edge1);
			}

			face.Capacity = face.Count + polyeder.face.Count;
			for (var j = 0; j < polyeder.face.Count; j++)
			{
				var face1 = new CElementFace();
				for (var k = 0; k < polyeder.face[j].Count; k++)
					face1.Add(Math.Sign(polyeder.face[j][k])*(Math.Abs(polyeder.face[j][k]) + edge_index));
				face.Add(face1);
			}

			MinPoint = null;
			MaxPoint = null;

			return true;
		}

		/// <summary>
		/// Polyeder teilen wenn es um Abstandhalter und Bewehrung geht
		/// </summary>
		/// <remarks>
		/// <para> ModificationHistory:
		/// <list type="bullet">
		/// <item date="17.07.2006">
		///		<description> Erstellung</description>
		///	</item>
		/// <item date="19.07.2006">
		///		<description> Bug in Device3DSDM (QH3, Punkt 2, LastSolidRing): 
		///		"Wir haben von vornherein Element des Typs Reinforcement als Polyeder angesehen. Das ist nur dann korrekt,
		///		wenn es sich um projektbezogene Bewehrung handelt. Bei streckenorientierter Bewehrung sind allerdings mehrere
		///		Stäbe in einem Element unterzubringen. Um dies zu erreichen, müssten anstelle einer Polyeder für jeden Stab ein
		///		weiterer Polyeder generiert werden."</description>
		///	</item>
		/// </list>
		/// </para></remarks>
		/// <see cref="M:Dormebex.NUtilLibrary.CBaseElementPolyeder.CreateListOfBarsFromPolyeder"/>
		public List<CBaseElementPolyeder> CreateListOfBarsFromPolyeder()
		{
			var res = new List<CBaseElementPolyeder>();
			// Only face-less reinforcement that has edges is split; anything else comes back as a
			// one-element list holding this same instance.
			if (face.Count != 0 || edge.Count <= 0 || (type & PolyederType.Reinforcement) != PolyederType.Reinforcement)
			{
				res.Add(this);
				return res;
			}

			// Diameter
			List<float> l_diameter = null;
			var diameterIndex = 0;
			if (Radius != null)
			{
				l_diameter = Radius.GetListOfAllValues();
			}

			// BendingRoller
			List<float> l_bendingroller = null;
			var bendingrollerIndex = 0;
			if (Bendingrolle != null)
			{
				l_bendingroller = Bendingrolle.GetListOfAllValues();
			}

			var is_virgin = false;

			// Initialize variables for 1st cycle
			var last = edge[0].end;
			var j = 0;
			// A new bar starts wherever an edge does not begin at the previous edge's end. For
			// edges (1,2),(2,3),(5,6), edges 0 and 1 become one bar with 3 points and edge 2
			// becomes a second bar. If no break is ever found, the polyeder itself is returned
			// unchanged.
			for (var i = 1; i <= edge.Count; i++)
			{
				// I am feering that the last edge will never processed,
				// so it have to be extra ensured.
                if (!is_virgin && i == edge.Count)
                {
                    res.Add(this);
                    break;
                }

				if (is_virgin && i == edge.Count || edge[i].begin != last)
				{
					// Take and set appropriate diameter
					var poly = new CBaseElementPolyeder();
					if (l_diameter != null)
						poly.Radius = new CountArray();
					if (l_bendingroller != null)
						poly.Bendingrolle = new CountArray();

					poly.type |= PolyederType.Reinforcement;

					// Each bar is renumbered from point 1, with its own edges (1,2),(2,3),… The
					// original point indices are 1-based, hence the -1 when looking them up.
					var points = 1;
					for (var k = j; k < i; k++)
					{
						var l_edge = new CElementEdge(points, points + 1);
						poly.edge.Add(l_edge);


						if (poly.Radius != null && l_diameter != null)
						{
							// One diameter per edge, taken in order across all bars. Once the list
							// runs out, the last diameter is repeated for the remaining edges.
							poly.Radius.AddCountObject(1, l_diameter[diameterIndex]);
							if (diameterIndex < l_diameter.Count - 1)
							{
								diameterIndex++;
							}
						}

						// A bend sits between two consecutive edges, so the first edge of each bar
						// gets no bending roll.
						if (points > 1)
						{
							// The Bendingroll is defined as the another relation
							if (poly.Bendingrolle != null && l_bendingroller != null)
							{
								poly.Bendingrolle.AddCountObject(1, l_bendingroller[bendingrollerIndex]);
								if (bendingrollerIndex < l_bendingroller.Count - 1)
								{
									bendingrollerIndex++;
								}
							}
						}

						// Jedesmal den Anfangspunkt als Endpunkt holen
						if (k == j)
						{
							var bp = edge[k].begin - 1;
							var n_point = new CElementPoint(point[bp]);
							poly.point.Add(n_point);
						}

						var ep = edge[k].end - 1;
						var end_point = new CElementPoint(point[ep]);
						poly.point.Add(end_point);
						points++;
					}
					res.Add(poly);
					if (i == edge.Count)
					{
						break;
					}
					j = i;
					is_virgin = true;
				}
				last = edge[i].end;
			}
			return res;
		}

		/// <summary>
		/// Neue Kante ist eine spezielle Eigenschaft
		/// Für den Grund siehe CPolySampleAniObject.cs
		/// </summary>
		public int AppendEdge(int b0, int e0)
		{
			CElementEdge condition = new CElementEdge(b0, e0);
			// Returns the 1-based index of the edge, negative when it already exists reversed.
			// With edges [(1,2)], AppendEdge(2,1) gives -1 and AppendEdge(3,4) appends and gives
			// 2.
			var i = edge.FindIndex(r => r.begin == condition.begin && r.end == condition.end) + 1;

			if (i > 0)
			{
				// If we already have this edge positive, then return
				return i;
			}

			i = edge.FindIndex(r => r.begin == condition.end && r.end == condition.begin) + 1;
			if (i > 0)
				return -i; // If we already have this edge negative, then return

			condition.begin = b0;
			condition.end = e0;
			edge.Add(condition);

			return edge.Count;
		}

		/// <summary>
		/// Prüft ob jede Kante genau 2 Flächen besitzt
		/// </summary>
		/// <returns>True wenn jede Kante in mindestens 2 Flächen benutzt wird, sonst false</returns>
		public bool IsEveryEdgeInTwoFaces()
		{
			// Edge numbers in faces are 1-based and signed; out-of-range entries are not counted.
			// With no edges the result is true.
			var cntOcc = new Dictionary<int, int>(edge.Count);

			for (var i = 1; i <= edge.Count; i++)
			{
				cntOcc.Add(i, 0);
			}

			foreach (var el in face)
			{
			    int lidx;
                for (var j = 0; j < el.Count; j++)
				{
					lidx = Math.Abs(el[j]);
					if (lidx > 0 && lidx <= edge.Count) cntOcc[lidx]++;
				}
			}

			var res = cntOcc.Values.Where(p => p < 2);
			var bRes = !res.Any();

			cntOcc.Clear();
			return bRes;
		}

		/// <summary>
		/// Überprüft eine Polyeder auf Fehler (und eliminiert diese wenn gewünscht)
		/// </summary>
		/// <param name="elimineErrors">Sollen die Fehler eleminiert werden</param>
		/// <returns>False falls Polyeder Fehler hat</returns>
		public bool CheckPolyeder(bool elimineErrors)
		{
			// A polyeder without edges or points counts as valid.
			if (edge == null || point == null) return true;
			if (face != null)
			{
				// Kanten im Polyeder Prüfen
				foreach (var el in face)
				{
					for (var j = 0; j < el.Edges_L.Count; j++)
					{
						// Zero-length edges are removed from the face only; the edge itself stays
						// in the list.
						var li = Math.Abs(el.Edges_L[j]) - 1;
						if (Math.Abs(el.Edges_L[j]) > edge.Count) return false;
						if (li < 0) continue;
						var polyEdge = edge[li];

						//Kantenlänge Null eleminieren
						if (polyEdge.begin == polyEdge.end)
						{
							el.Edges_L.RemoveAt(j--);
							continue;
						}

						if (polyEdge.begin < 1 || polyEdge.begin > point.Count) return false;
						if (polyEdge.end < 1 || polyEdge.end > point.Count) return false;
					}
				}

				if (!elimineErrors) 
					return true;

				// Flächen im Polyeder Prüfen
				for (var i = 0; i < face.Count; i++)
				{
					// Faces with fewer than 3 edges or a 0 entry cannot form a polygon and are
					// dropped.
					if (face[i].Edges_L.Count < 3 || face[i].Edges_L.Contains(0))
					{
						face.RemoveAt(i);
						i--;
						continue;
					}

					// Gibt es doppelte Edges nacheinander, diese entfernen!
					for (var k = face[i].Edges_L.Count - 2; k >= 0; k--)
					{
						if (Math.Abs(face[i].Edges_L[k]) != Math.Abs(face[i].Edges_L[k + 1])) 
							continue;

						face[i].Edges_L.RemoveAt(k + 1);
						face[i].Edges_L.RemoveAt(k);
						// The edges now meeting at k - 1 and k are checked next.
						if (k >= face[i].Edges_L.Count) k--;
					}
				}
			}
			else
			{
				for (var i = 0; i < edge.Count; i++)
				{
					var polyEdge = edge[i];

					//Kantenlänge Null eleminieren
					if (polyEdge.begin == polyEdge.end)
					{
						// Removing an edge here shifts every later edge index down by one.
						edge.RemoveAt(i--);
						continue;
					}

					if (polyEdge.begin < 1 || polyEdge.begin > point.Count) return false;
					if (polyEdge.end < 1 || polyEdge.end > point.Count) return false;
				}
			}
			return true;
		}

		public void SavePolyederToFile()
		{
			// A new GUID in the name means every call writes a separate file.
			var path = string.Format(@"D:\temp\view3d\PolyFile-{0}.txt", Guid.NewGuid());
			if (File.Exists(path)) File.Delete(path);
			using (var sw = File.CreateText(path))
			{
				sw.WriteLine(string.Format("dim = {0}  Ecken = {1}  Kanten  = {2} Flaechen = {3}", 3, point.Count,
				                           edge.Count, face.Count));
				sw.WriteLine("Vertizes:");
				sw.WriteLine("---------");

				var number = 0;
				foreach (var el in point)
				{
					// Invariant culture keeps a dot as the decimal separator whatever the machine
					// locale is.
					var x = el.X.ToString("E18", CultureInfo.InvariantCulture);
					var y = el.Y.ToString("E18", CultureInfo.InvariantCulture);
					var z = el.Z.ToString("E18", CultureInfo.InvariantCulture);

					sw.WriteLine(string.Format("  {0,4:D}-ter Punkt: {1}, {2}, {3}", ++number, x, y, z));
				}

				sw.WriteLine("Kanten:");
				sw.WriteLine("---------");
				number = 0;
				foreach (var el in edge)
				{
					sw.WriteLine(string.Format("  {0,4:D}-te Kante: von {1}, nach {2}", ++number, el.begin, el.end));
				}

				sw.WriteLine("Flaechen:");
				sw.WriteLine("---------");
				number = 0;
				foreach (var el in face)
				{
					sw.WriteLine(string.Format("  {0,4:D}-te Flaeche hat {1,4:D} Kanten", ++number, el.Edges_L.Count));
					var number2 = 0;
					foreach (int edgenum in el.Edges_L)
					{
						var ln = Math.Abs(edgenum);
						if (edgenum > 0)
						{
							sw.WriteLine(string.Format("    {0,4:D}-te Flaechenkante: Nummer  {1,4:D} von  {2,4:D}, nach  {3,4:D}", ++number2, edgenum, edge[ln - 1].begin, edge[ln-1].end));
						}
						else
						{
							sw.WriteLine(string.Format("    {0,4:D}-te Flaechenkante: Nummer  {1,4:D} von  {2,4:D}, nach  {3,4:D}", ++number2, edgenum, edge[ln - 1].end, edge[ln-1].begin));
						}
					}
				}
				sw.Close();
			}
		}
	}
}
