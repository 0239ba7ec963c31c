using System.Collections.Generic;


namespace Dormebex.NUtilLibrary
{
    /// <summary>
    /// This class is for serializing the Polygon list.
    /// </summary>
    public class CPolygonWithInfo
    {
        public List<CElementPoint> polygonPoints; // List of points that form the face.
        public bool outerBoundFace; // Determines whether face is an outer bound (have normal away from the polyeder) or not

        /// <summary>
        /// Needed for the serialization
        /// </summary>
        public CPolygonWithInfo()
        {
            polygonPoints = new List<CElementPoint>();
            outerBoundFace = true;
        }

        /// <summary>
        /// Builds a new CElementPoint from each input point instead of storing the caller's
        /// references. A null list yields an empty polygon.
        /// </summary>
        public CPolygonWithInfo(List<CElementPoint> pnts, bool bnd)
        {
            polygonPoints = new List<CElementPoint>();
            if(pnts != null) {
                foreach(CElementPoint p in pnts) {
                    CElementPoint cp = new CElementPoint(p);
                    polygonPoints.Add(cp);
                }
            }
            outerBoundFace = bnd;
        }
    }
} // namespace
