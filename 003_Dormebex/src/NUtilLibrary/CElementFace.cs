using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Xml.Serialization;


namespace Dormebex.NUtilLibrary
{
	/// <summary>
	/// CElementFace.
	/// </summary>
	[Serializable]
	[DebuggerDisplay("Count= {Count}")]
	public class CElementFace : ICloneable, IDisposable, IEnumerable
	{
		/// <summary>
		/// Edges of a face
		/// </summary>
		List<int> edges;
		public List<int> Edges_L {
			get { return edges; }
			set { edges = value; }
		}

		[NonSerialized]
		private bool isDisposed = false;

		public CElementFace()
		{
			edges = new List<int>();
		}

		public virtual void Dispose()
		{
			// Guards repeated calls; the edge list is emptied but stays usable.
			if(!isDisposed) {
				isDisposed = true;
				edges.Clear();
			}
		}

		public void Add(int edge)
		{
			edges.Add(edge);
		}

		/// <summary>
		/// Unboxes directly, so anything other than a boxed int throws InvalidCastException.
		/// </summary>
		public void Add(object edge)
		{
			edges.Add((int)edge);
		}

		/// <summary>
		/// Number of all edges..
		/// </summary>
		[XmlIgnore]
		public int Count
		{
			get { return edges.Count; }
		}

		[XmlIgnore]
		public int this[int index]
		{
			get
			{
				return edges[index];
			}
			set
			{
				edges[index] = value;
			}
		}

        /// <summary>
        /// Makes copy of this face
        /// </summary>
        /// <returns>a copy of the face with the same edges</returns>
        public object Clone()
        {
            CElementFace copy = new CElementFace();
            if (edges != null)
            {
                // Presizing avoids regrowth; the entries are ints, so the copy shares nothing with
                // this face.
                copy.edges.Capacity = edges.Count;
                for (int i = 0; i < edges.Count; i++)
                    copy.edges.Add(edges[i]);
            }

            return copy;
        }

		public IEnumerator GetEnumerator() {
			return edges.GetEnumerator();
		}

		/// <summary>
		/// Returns the zero based point index at the given position of the face.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="polyeder"></param>
		/// <returns></returns>
		public int PointIndex(int index , CBaseElementPolyeder polyeder)
		{
			// Past the end this returns -1, but a negative index still throws from the list.
			if(index >= edges.Count)
				return -1;

			int idx =  edges[index];
			if(idx < 0) {
				idx = -idx - 1;
				// Edge endpoints are 1-based, so subtracting 1 yields the zero-based point index.
				return polyeder.edge[idx].end - 1;
			}
			else {
				idx--;
				return polyeder.edge[idx].begin - 1;
			}
		}
	}


} // namespace
