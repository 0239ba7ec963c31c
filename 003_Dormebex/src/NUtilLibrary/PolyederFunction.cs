using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlTypes;
using System.Globalization;

using Dormebex.NUtilLibrary;

namespace Dormebex.NUtilLibrary
{
    public class PolyederFunction
    {
        /// <summary>
        /// Per-face multipliers that TessellationArrayDimensions uses to size the tessellation
        /// buffers.
        /// </summary>
        public static int multTessellationVertexCount = 48;
        public static int multTessellationIndexesCount = 144;

        /// <summary>
        /// Upper bounds for the tessellation buffers. Example: faceCount 6 gives 3*6*48 = 864
        /// vertices and (6-2)*144 = 576 indexes.
        /// </summary>
        public static void TessellationArrayDimensions(int faceCount, ref int maxVertexCount, ref int maxIndexCount)
        {
            //a vertex is needed for each index, because for each index the normal is different
            // --> in the worst case each vertex must be referenced more than once
            // --> we need at least 3 * numberOfIndex = 3 * numberOfTriangles = 3 * 2 * numberOfFaces vertices
            maxVertexCount = 3 * faceCount * multTessellationVertexCount;
            maxIndexCount = (faceCount - 2) * multTessellationIndexesCount;
        }

        /// <summary>
        /// Merges two stored shapes into one. picture1 must not be SQL null, because reading Value
        /// on a null SqlBinary throws. A null compress byte means Default (0), and a null matrix
        /// leaves that shape untransformed. A null picture2 returns picture1 alone, transformed.
        /// The result is always written as ProtoBuf, whatever the input formats.
        /// </summary>
        public static SqlBinary PolyederAddition(SqlBinary picture1, SqlByte compress1, SqlBinary matrix1, SqlBinary picture2, SqlByte compress2, SqlBinary matrix2)
        {
            BinaryCompress compress = (BinaryCompress)(compress1.IsNull ? 0 : compress1.Value);
            CBaseElementPolyeder p1 = DeserializeVarbinaryMax.DeserializePolyeder(picture1.Value, compress);
            if (!matrix1.IsNull)
            {
                double[] mat = DeserializeVarbinaryMax.DeserializeMatrix(matrix1.Value);
                p1.MultiplyWithMatrix(mat);
            }
            if (!picture2.IsNull)
            {
                // The format is read again because picture2 may be stored differently from
                // picture1.
                compress = (BinaryCompress)(compress2.IsNull ? 0 : compress2.Value);
                CBaseElementPolyeder p2 = DeserializeVarbinaryMax.DeserializePolyeder(picture2.Value, compress);
                if (!matrix2.IsNull)
                {
                    double[] mat = DeserializeVarbinaryMax.DeserializeMatrix(matrix2.Value);
                    p2.MultiplyWithMatrix(mat);
                }
                // Each shape is transformed by its own matrix before merging, so both are added in
                // one common space.
                p1.AddBasePolyeder(p2);
            }
            return new SqlBinary(DeserializeVarbinaryMax.SerializePolyeder(p1, BinaryCompress.ProtoBuf));
        }

        /// <summary>
        /// Bildet ein Vieleck mit den übergebenen Punkten
        /// </summary>
        public static SqlBinary CreatePicture(string points)
        {
            // Builds one flat face at z = 0 from "x1,y1,x2,y2,...". Values are parsed with the
            // invariant culture, so '.' is the decimal mark. The string must hold an even count of
            // numbers. An empty string returns SQL null.
            CBaseElementPolyeder p = new CBaseElementPolyeder();
            if (points.CompareTo(string.Empty) == 0)
                return (SqlBinary)null;
            char[] delimiterChars = { ',' };
            string[] coords = points.Split(delimiterChars);

            for (int i = 0; i < coords.Length; i += 2)
            {
                double x = double.Parse(coords[i], System.Globalization.CultureInfo.InvariantCulture);
                double y = double.Parse(coords[i + 1], System.Globalization.CultureInfo.InvariantCulture);
                p.point.Add(new CElementPoint(x, y, 0));
            }
            // With fewer than 3 points only the points are stored, with no edges and no face.
            if (p.point.Count >= 3)
            {
                // Edges
                for (int i = 0; i < p.point.Count; i++)
                {
                    // Point and edge numbers are 1-based. Edge i+1 runs from point i to point i+1,
                    // and the first edge closes the ring from the last point. Example with 4
                    // points: edges (4,1),(1,2),(2,3),(3,4).
                    int j = i;
                    if (i == 0)
                        j = p.point.Count;
                    int k = i + 1;
                    p.edge.Add(new CElementEdge(j, k));
                }
                // Faces
                CElementFace f = new CElementFace();
                for (int i = 0; i < p.point.Count; i++)
                {
                    // The face lists edges 1..n in order, all positive, so each edge is walked in
                    // its stored direction.
                    f.Add(i + 1);
                }
                p.face.Add(f);
            }
            return new SqlBinary(DeserializeVarbinaryMax.SerializePolyeder(p, BinaryCompress.ProtoBuf));
        }

        /// <summary>
        /// Removes edges given as 0-based indexes and renumbers the face references. Those
        /// references are signed 1-based edge numbers, and the sign gives the direction. The
        /// caller's list is sorted in place.
        /// </summary>
        static void RemoveEdges(CBaseElementPolyeder pOut, List<int> removeEdges)
        {
            //Sort the Edge-List to delete from the End first
            removeEdges.Sort();
            // Descending order keeps the pending indexes valid, because removing an edge only
            // shifts higher ones.
            removeEdges.Reverse();

            //Delete found Edges.
            foreach (int deleteEdge in removeEdges)
            {
                //Nun löschst du diese Kante, ...
                pOut.edge.RemoveAt(deleteEdge);


                //... Und schaust alle Faces
                for (int i_face = pOut.face.Count - 1; i_face >= 0; i_face--)
                {
                    CElementFace face = pOut.face[i_face];
                    // ... ob die zu löschende Kante vorkommt, und löschst sie dort...
                    for (int i_faceEdge = face.Count - 1; i_faceEdge >= 0; i_faceEdge--)
                    {
                        // Face entries are 1-based, hence the -1 before comparing with the 0-based
                        // index.
                        if (Math.Abs(face[i_faceEdge]) - 1 == deleteEdge)
                        {
                            //Die zu Löschende Kante liegt im Face...
                            face.Edges_L.RemoveAt(i_faceEdge);
                        }
                        else if (Math.Abs(face[i_faceEdge]) - 1 > deleteEdge)
                        {
                            //Die Nummer der Kante ist größer als die Kante, die gelöscht wird
                            //--> eine Zahl verkleinern
                            int vz = Math.Sign(face[i_faceEdge]);
                            // The sign is kept so the edge keeps its direction within the face.
                            face[i_faceEdge] = (Math.Abs(face[i_faceEdge]) - 1) * vz;
                        }
                    }
                    //... und falls es dadurch weniger als 3 Kanten im Face gibt
                    //... das letze Face entfernen
                    if (face.Count < 3)
                    {
                        // Faces are walked backwards so this removal does not skip the next face.
                        pOut.face.RemoveAt(i_face);
                    }
                }
            }
        }



        /// <summary>
        /// Naive Implementierung, welche die außen liegenden Faces ersetzt. Dort wird der hole-Algoritmus einfach, pronto.
        /// Dort existiert die grundlegende Vorraussetzung, das zu jedem Face eines Loches ein Außenface gehört.
        /// Coplanare Faces z.b. sind problematisch.
        /// Generell funktioniert der Algorithmus bei allen Tests gut. Aber ist nicht perfekt.
        /// </summary>
        public static CBaseElementPolyeder RemoveHoles1(CBaseElementPolyeder polyeder)
        {
            // Works on a clone. Faces are rebuilt, while edges and points are kept as they are.
            CBaseElementPolyeder pOut = (CBaseElementPolyeder)polyeder.Clone();
            pOut.face.Clear();
            List<int> facesWithHoles = new List<int>();
            List<int> innen = new List<int>();

            //für alle Faces
            for (int i_face = 0; i_face < polyeder.face.Count; i_face++)
            {
                //Die erste Kante des Faces
                CElementFace face = polyeder.face[i_face];
                int i_edge = Math.Abs(face[0]) - 1;

                //Der erste Punkt
                //Falls Sign < 0 --> Erster Punkt ist end
                int i_point = Math.Sign(face[0]) > 0 ? polyeder.edge[i_edge].begin - 1 : polyeder.edge[i_edge].end - 1;

                CElementFace pfaceOut = new CElementFace();

                //gehe alle Kanten des Faces in der Definitionsrichtung durch
                for (int i_faceEdge = 0; i_faceEdge < face.Count; i_faceEdge++)
                {
                    i_edge = Math.Abs(face[i_faceEdge]) - 1;

                    //Falls Sign < 0 --> Letzter Punkt ist begin
                    int i_pointNext = Math.Sign(face[i_faceEdge]) > 0 ? polyeder.edge[i_edge].end - 1 : polyeder.edge[i_edge].begin - 1;



                    // Edges are copied until the walk returns to the start point, and that prefix
                    // becomes the output face. A face whose walk never returns is not added.
                    pfaceOut.Edges_L.Add(face[i_faceEdge]); //die Kante kopieren ;)

                    if (i_pointNext == i_point)
                    {
                        //Falls der ender Punkt der Kante gleicher ist als der erste...
                        //...ist die erzeugt Face fertig
                        pOut.face.Add(pfaceOut);

                        //falls sie nicht zu ende ist, so ist anzunehmen das dies eine Lochkante Kante ist
                        //...und deshalb im Rückgabeobjekt entfernt werden muss.
                        if (i_faceEdge + 1 < face.Count)
                        {
                            // Marks the output face of an input face that still had edges after its
                            // closing edge.
                            facesWithHoles.Add(pOut.face.Count - 1);
                        }


                        //Die Kanten an alle zufügen, die im Face sind um die Kanten im Rückgabeobjekt zu löschen

                        for (int i_faceEdge2 = i_faceEdge + 1; i_faceEdge2 < face.Count; i_faceEdge2++)
                        {
                            // innen holds unsigned 1-based edge numbers with no -1, matching the
                            // check further down.
                            i_edge = Math.Abs(face[i_faceEdge2]);
                            if (!innen.Contains(i_edge))
                                innen.Add(i_edge);
                        }

                        break;
                    }

                }
            }

            // With no trailing edges, nothing else needs removing.
            if (innen.Count == 0)
            {
                return pOut;
            }

            // Jetzt noch die Faces entfernen
            for (int i_faceCopy = pOut.face.Count - 1; i_faceCopy >= 0; i_faceCopy--)
            {
                // Faces are visited from the end so RemoveAt keeps the lower indexes valid. Any
                // other face that shares an edge with a trailing loop is dropped.
                if (facesWithHoles.Contains(i_faceCopy))
                    continue;

                //... die erste Kante des Faces
                CElementFace face = pOut.face[i_faceCopy];
                for (int i_faceEdge = 0; i_faceEdge < face.Count; i_faceEdge++)
                {
                    //Die Kant des Faces
                    int i_edge = Math.Abs(face[i_faceEdge]);
                    //Falls die Kante in der Menge ist --> löschen
                    if (innen.Contains(i_edge))
                    {
                        pOut.face.RemoveAt(i_faceCopy);
                        break;
                    }
                }
            }
            return pOut;
        }


        /// <summary>
        /// Drops each face's edges that come after the edge closing back to its start point. It
        /// then removes edges no face uses and points no edge uses. Edges go first because point
        /// usage is read from the remaining edges.
        /// </summary>
        public static CBaseElementPolyeder RemoveHoles(CBaseElementPolyeder polyeder)
        {

            CBaseElementPolyeder pOut = (CBaseElementPolyeder)polyeder.Clone();


            List<int> removeEdges = new List<int>();
            //für alle Faces
            foreach (CElementFace face in polyeder.face)
            {

                //Die erste Kante des Faces
                int i_edge = Math.Abs(face[0]) - 1;

                //Der erste Punkt
                //Falls Sign < 0 --> Erster Punkt ist end
                int i_point = Math.Sign(face[0]) > 0 ? polyeder.edge[i_edge].begin - 1 : polyeder.edge[i_edge].end - 1;

                //gehe alle Kanten des Faces rückwärts durch
                for (int i_faceEdge = face.Count - 1; i_faceEdge >= 0; i_faceEdge--)
                {
                    // Walks backward from the last edge. Every edge seen before the closing edge
                    // is stored as a 0-based index for removal.
                    i_edge = Math.Abs(face[i_faceEdge]) - 1;

                    //Falls Sign < 0 --> Letzter Punkt ist begin
                    int i_pointNext = Math.Sign(face[i_faceEdge]) > 0 ? polyeder.edge[i_edge].end - 1 : polyeder.edge[i_edge].begin - 1;

                    if (i_pointNext == i_point)
                    {
                        //Die Kante hat den Erster Punkt als Endpunkt...
                        //...dies bedeutet: Diese Kante ist gültig und die Iteration kann abgebrochen werden
                        break;
                    }

                    //Die Kante hat den Erster Punkt nicht als Endpunkt...
                    //...dies bedeutet: Diese Kante ist ungültig, Es konnte kein richtiges Face entstehen
                    //--> Die Kante merken um sie zu löschen
                    removeEdges.Add(i_edge);
                }
            }
            // The clone is returned unchanged when every face closes on its last edge.
            if (removeEdges.Count == 0)
            {
                return pOut;
            }

            RemoveEdges(pOut, removeEdges);


            // Im Polyeder wurden jetzt Kanten und Faces entfernt, es fehlen jetzt noch
            // nicht benutzte Kanten und Punkte

            // hole hier alle Kanten des Polyeders, die übrig sind
            List<int> usedNumbers = new List<int>();
            // usedNumbers collects the 0-based edge indexes still used by faces.
            foreach (CElementFace dieFace in pOut.face)
                for (int i = 0; i < dieFace.Count; i++)
                    if (!usedNumbers.Contains(Math.Abs(dieFace[i]) - 1))
                        usedNumbers.Add(Math.Abs(dieFace[i]) - 1);
            removeEdges.Clear();
            for (int i = pOut.edge.Count - 1; i >= 0; i--)
            {
                if (!usedNumbers.Contains(i))
                    removeEdges.Add(i);
            }
            RemoveEdges(pOut, removeEdges);



            //Und lösche nicht benutzte Punkte
            //zuerst für alle Kanten alle Punkte merken. Danach alle Punkte löschen, die nicht in der Liste sind
            usedNumbers.Clear();
            // From here on usedNumbers holds 1-based point numbers, as stored in the edges.
            foreach (CElementEdge edge in pOut.edge)
            {
                if (!usedNumbers.Contains(edge.begin))
                { usedNumbers.Add(edge.begin); }

                if (!usedNumbers.Contains(edge.end))
                { usedNumbers.Add(edge.end); }
            }

            usedNumbers.Sort();
            usedNumbers.Reverse();

            // Points are checked from the highest number down. Removing one only shifts higher
            // numbers, which were already checked, so the values in usedNumbers stay valid for the rest.
            for (int i_point = pOut.point.Count; i_point > 0; i_point--)
            {
                if (!usedNumbers.Contains(i_point))
                {
                    pOut.point.RemoveAt(i_point - 1);

                    //Und alle Punktnummern im Polyeder müssen natürlich korrigiert werden
                    foreach (CElementEdge edge in pOut.edge)
                    {
                        // Edge references above the removed point move down by one.
                        if (edge.begin > i_point)
                            edge.begin--;

                        if (edge.end > i_point)
                            edge.end--;
                    }

                }
            }

            return pOut;

        }


    }
}
