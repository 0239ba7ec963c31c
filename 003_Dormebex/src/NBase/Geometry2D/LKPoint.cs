/*
 * Classifies a point against a closed polygon as outside, inside, on an edge or on a corner, and
 * separately gives the signed distance from a point to a line. IsPointInPolygon calls
 * LagePunktInPolygon, which counts how often a ray from the point toward +x crosses the edges, and
 * collects the edges that pass within the tolerance band into a small fixed-size edge set.
 * VereinigeKanten inserts into that set: it rotates edges onto a horizontal line so that collinear
 * overlaps can be cut apart by VerschneideZweiSortierteKanten and cancelled.
 * ErmittleKanteMitKleinstemAbstand then picks the nearest collected edge, and a found edge takes
 * precedence over the crossing parity.
 */
using System;

namespace Dormebex.NBase.Geometry2D
{
	/// <summary>
	/// Zusammenfassung für LKPoint.
	/// </summary>
	public class LKPoint
	{
		#region constants
		/// <summary>
		/// Returned by ErmittleKanteMitKleinstemAbstand when no collected edge is near enough; the
		/// edge numbers stored in the set are never negative.
		/// </summary>
		private const Int32 NICHT_VORHANDEN = -2;
		/// <summary>
		/// Capacity of the edge set built in LagePunktInPolygon; VereinigeKanten drops further
		/// edges once this count is reached.
		/// </summary>
		private const Int32 MAX_TEILKANTEN = 25;

		private const Int32 LINKS_VON_DER_STRECKE = 0;
		private const Int32 AUF_LINKEN_PUNKT = 1;
		private const Int32 AUF_DER_STRECKE = 2;
		private const Int32 AUF_RECHTEN_PUNKT = 3;
		private const Int32 RECHTS_VON_DER_STRECKE = 4;

		/// <summary>
		/// Results of VerschneideZweiSortierteKanten; VereinigeKanten uses them to decide which
		/// pieces to re-insert and which edge number they carry.
		/// </summary>
		private const Int32 KEINE_VERSCHNEIDUNG = 0;
		private const Int32 ERSTE_UND_ZWEITE_KANTE_IDENTISCH = 1;
		private const Int32 ERSTE_UND_ZWEITE_KANTE_UEBERLAPPEN = 2;
		private const Int32 ERSTE_KANTE_VERKUERZT_ZWEITE = 3;
		private const Int32 ZWEITE_KANTE_VERKUERZT_ERSTE = 4;
		private const Int32 ERSTE_KANTE_TEILT_ZWEITE = 5;
		private const Int32 ZWEITE_KANTE_TEILT_ERSTE = 6;

		/// <summary>
		/// Negative so they cannot collide with an edge index returned from LagePunktInPolygon;
		/// IsPointInPolygon maps them to 0 and 1.
		/// </summary>
		private const Int32 PUNKT_AUSSERHALB = -3;
		private const Int32 PUNKT_INNERHALB = -2;

		#endregion

		public LKPoint()
		{
		}

		#region structures
		/// <summary>
		/// One entry of the edge set: nr is the polygon edge index, and the endpoints are relative
		/// to the tested point as passed in by LagePunktInPolygon.
		/// </summary>
		private struct Teilkante_t
		{
			public Int32 nr;
			public Double xv;
			public Double yv;
			public Double xb;
			public Double yb;
		}
		private struct Winkel_t
		{
			public Double cosinus;
			public Double sinus;
		}
		#endregion

		#region functions
		/// <summary>
		/// Normalises the direction from (xb, yb) toward (xv, yv); for example start (0,0) and end
		/// (3,4) give cos -0.6 and sin -0.8. The endpoints must differ, since their distance is the
		/// divisor.
		/// </summary>
		private static Winkel_t WinkelEinerKante
			(Double xv, Double yv, Double xb, Double yb)
		{
			Double delta_x, delta_y, delta_gesamt;
			Winkel_t ErgWinkel;

			delta_x = xv - xb;
			delta_y = yv - yb;
			delta_gesamt = Math.Sqrt(delta_x * delta_x + delta_y * delta_y);
			ErgWinkel.sinus = delta_y / delta_gesamt;
			ErgWinkel.cosinus = delta_x / delta_gesamt;

			return ErgWinkel;
		}

		/// <summary>
		/// Rotates both endpoints about the origin; with the angle of the edge itself, the edge
		/// ends up horizontal: using the (0,0)-(3,4) angle, (3,4) maps to (-5,0) and (0,0) stays
		/// put. Copies are taken first because each new coordinate needs both old ones.
		/// </summary>
		private static void dreheEineKante
			(ref Double xvon, ref Double yvon, ref Double xbis, ref Double ybis, Winkel_t winkel)
		{
			Double x_von = xvon, y_von = yvon;
			Double x_bis = xbis, y_bis = ybis;

			xvon =  y_von*winkel.sinus + x_von*winkel.cosinus;
			xbis =  y_bis*winkel.sinus + x_bis*winkel.cosinus;
			yvon =  y_von*winkel.cosinus - x_von*winkel.sinus;
			ybis =  y_bis*winkel.cosinus - x_bis*winkel.sinus;
		}

		private static void sortiereAufsteigend(ref Double ersterWert, ref Double zweiterWert)
		{
			Double hilf;

			if (ersterWert > zweiterWert)
			{
				hilf = ersterWert;
				ersterWert = zweiterWert;
				zweiterWert = hilf;
			}
		}

		/// <summary>
		/// Kante löschen
		/// </summary>
		private static Int32 delKante(Teilkante_t[] kantenmenge, Int32 kantenzahl, Int32 kante)
		{
			// Removes the entry at index kante by moving the last entry into its slot, so order is
			// not kept; removing the last entry copies it onto itself.
			kantenzahl--;

			kantenmenge[kante].nr = kantenmenge[kantenzahl].nr;
			kantenmenge[kante].xv = kantenmenge[kantenzahl].xv;
			kantenmenge[kante].yv = kantenmenge[kantenzahl].yv;
			kantenmenge[kante].xb = kantenmenge[kantenzahl].xb;
			kantenmenge[kante].yb = kantenmenge[kantenzahl].yb;

			return kantenzahl;
		}

		/// <summary>
		/// Kante hinzufügen
		/// </summary>
		private static Int32 addKante
			(Teilkante_t[] kantenmenge, Int32 kantenzahl, Int32 neueKante, Double xvon, Double yvon, Double xbis, Double ybis)
		{
			// Appends without a bounds check; VereinigeKanten checks MAX_TEILKANTEN before any
			// call reaches here.
			kantenmenge[kantenzahl].nr = neueKante;
			kantenmenge[kantenzahl].xv = xvon;
			kantenmenge[kantenzahl].yv = yvon;
			kantenmenge[kantenzahl].xb = xbis;
			kantenmenge[kantenzahl].yb = ybis;
			kantenzahl++;

			return kantenzahl;
		}

		/// <summary>
		/// Expects von not greater than bis; a band of toleranz surrounds each end. With von 0, bis
		/// 10 and toleranz 0.1, the values -1, 0.05, 5, 10.05 and 11 give left, left end, inside,
		/// right end and right.
		/// </summary>
		private static Int32 LagePunktZuStreckeAmZahlenstrahl
			(Double punkt, Double von, Double bis, Double toleranz)
		{
			if (punkt < von - toleranz)
				return LINKS_VON_DER_STRECKE;

			else if (punkt < von + toleranz)
				return AUF_LINKEN_PUNKT;

			else if (punkt < bis - toleranz)
				return AUF_DER_STRECKE;

			else if (punkt < bis + toleranz)
				return AUF_RECHTEN_PUNKT;

			else
				return RECHTS_VON_DER_STRECKE;

		}

		/// <summary>
		/// Both intervals must be sorted ascending. Rewrites the ref bounds so that the shared
		/// stretch leaves both intervals: VERKUERZT results mark an interval that drops out, and
		/// TEILT results mark one split into two pieces. Example: 0..10 and -5..4 become 4..10 and
		/// -5..0, giving ERSTE_UND_ZWEITE_KANTE_UEBERLAPPEN.
		/// </summary>
		private static Int32 VerschneideZweiSortierteKanten
			(ref Double xvon1, ref Double xbis1, ref Double xvon2, ref Double xbis2, Double toleranz)
		{
			/*	Bestimmt die beiden Lagebeziehungen auf dem x-Zahlenstrahl
				und verknüft damit erste Kante, zweite Kante */

			Double x1_von = xvon1;
			Double x1_bis = xbis1;
			Double x2_von = xvon2;
			Double x2_bis = xbis2;

			Int32 LagebeziehungKante1;
			Int32 LagebeziehungKante2;

			LagebeziehungKante1 = LagePunktZuStreckeAmZahlenstrahl(x2_von, x1_von, x1_bis, toleranz);
			LagebeziehungKante2 = LagePunktZuStreckeAmZahlenstrahl(x2_bis, x1_von, x1_bis, toleranz);

			switch (LagebeziehungKante1)
			{
				case LINKS_VON_DER_STRECKE:
					switch (LagebeziehungKante2)
					{
						case LINKS_VON_DER_STRECKE:
						case AUF_LINKEN_PUNKT:
							return KEINE_VERSCHNEIDUNG;

						case AUF_DER_STRECKE:
							xvon1 = x2_bis;
							xbis2 = x1_von;
							return ERSTE_UND_ZWEITE_KANTE_UEBERLAPPEN;

						case AUF_RECHTEN_PUNKT:
							xbis2 = x1_von;
							return ERSTE_KANTE_VERKUERZT_ZWEITE;

						// Interval 2 encloses interval 1, so slots 1 and 2 receive the two parts
						// of interval 2 on either side.
						case RECHTS_VON_DER_STRECKE:
							xvon1 = x2_von;
							xbis1 = x1_von;
							xvon2 = x1_bis;
							return ERSTE_KANTE_TEILT_ZWEITE;
					}
					break;

				case AUF_LINKEN_PUNKT:
					switch (LagebeziehungKante2)
					{
						case LINKS_VON_DER_STRECKE:
						case AUF_LINKEN_PUNKT:
							return KEINE_VERSCHNEIDUNG;

						case AUF_DER_STRECKE:
							xvon1 = x2_bis;
							return ZWEITE_KANTE_VERKUERZT_ERSTE;

						case AUF_RECHTEN_PUNKT:
							return ERSTE_UND_ZWEITE_KANTE_IDENTISCH;

						case RECHTS_VON_DER_STRECKE:
							xvon2 = x1_bis;
							return ERSTE_KANTE_VERKUERZT_ZWEITE;
					}
					break;

				case AUF_DER_STRECKE:
					switch (LagebeziehungKante2)
					{
						case LINKS_VON_DER_STRECKE:
						case AUF_LINKEN_PUNKT:
							return KEINE_VERSCHNEIDUNG;

						// Interval 2 lies inside interval 1, so slots 1 and 2 receive the two
						// leftover parts of interval 1.
						case AUF_DER_STRECKE:
							xbis1 = x2_von;
							xvon2 = x2_bis;
							xbis2 = x1_bis;
							return ZWEITE_KANTE_TEILT_ERSTE;

						case AUF_RECHTEN_PUNKT:
							xbis1 = x2_von;
							return ZWEITE_KANTE_VERKUERZT_ERSTE;

						case RECHTS_VON_DER_STRECKE:
							xbis1 = x2_von;
							xvon2 = x1_bis;
							return ERSTE_UND_ZWEITE_KANTE_UEBERLAPPEN;
					}
					break;

				case AUF_RECHTEN_PUNKT:
				case RECHTS_VON_DER_STRECKE:
					return KEINE_VERSCHNEIDUNG;
			}

			return KEINE_VERSCHNEIDUNG;

		}

		/// <summary>
		/// When the new edge overlaps a stored collinear one, the stored edge is removed and only
		/// the parts that are not shared are re-inserted recursively, so they are checked against
		/// the rest of the set again. An edge that matches a stored one within tolerance removes it
		/// and is not added.
		/// </summary>
		private static Int32 VereinigeKanten
			(Teilkante_t[] kantenmenge, Int32 kantenzahl, Int32 neueKante,
			 Double xvon, Double yvon, Double xbis, Double ybis)
		{
			Int32 aktKante, letztKante;
			/*	akt: Index in der Menge, letzt: Nummer der Kante aus der Menge */
			Int32 verschnitten;               /* Verschneidung der Kanten */

			Double xv_neu = xvon, yv_neu = yvon;
			Double xb_neu = xbis, yb_neu = ybis;
			Double xvon_neu, yvon_neu, xbis_neu, ybis_neu;
			/*	xv = aktuelle Kante; xvon_neu,... = Kante aus der Menge */

			Winkel_t winkelaus, winkelzur;
			Double toleranz = 0.0000001;

			if (kantenzahl == MAX_TEILKANTEN)
				return kantenzahl;

			winkelzur = WinkelEinerKante(xv_neu, yv_neu, xb_neu, yb_neu);
			// Negating the sine gives the inverse rotation, which brings cut pieces back to
			// unrotated coordinates.
			winkelaus.sinus   = -winkelzur.sinus;
			winkelaus.cosinus =  winkelzur.cosinus;

			// After rotation the new edge is horizontal, with yv_neu and yb_neu equal up to
			// rounding, so overlap becomes a question on x alone.
			dreheEineKante(ref xv_neu, ref yv_neu, ref xb_neu, ref yb_neu, winkelzur);
			sortiereAufsteigend(ref xv_neu, ref xb_neu);
			// The tolerance grows with the new edge's absolute x extent after rotation.
			toleranz = toleranz * ((Math.Abs(xv_neu) + Math.Abs(xb_neu)));

			for (aktKante = 0; aktKante < kantenzahl; aktKante++)
			{
				xvon_neu       = kantenmenge[aktKante].xv;
				yvon_neu       = kantenmenge[aktKante].yv;
				xbis_neu       = kantenmenge[aktKante].xb;
				ybis_neu       = kantenmenge[aktKante].yb;
				dreheEineKante(ref xvon_neu, ref yvon_neu, ref xbis_neu, ref ybis_neu, winkelzur);

				// A stored edge, rotated the same way, is collinear only if both of its ends sit
				// on that same horizontal line.
				if ((Math.Abs(yvon_neu-yv_neu)>toleranz) || (Math.Abs(ybis_neu-yb_neu)>toleranz))
					continue; // aufsteigender y-Wert , Parallelitaet der 2 Linien

				sortiereAufsteigend(ref xvon_neu, ref xbis_neu);
				// Stretches that only touch at an end within tolerance count as disjoint.
				if (xvon_neu > xb_neu - toleranz) continue;
				if (xbis_neu < xv_neu + toleranz) continue;

				if (Math.Abs(xvon_neu-xv_neu)<toleranz && Math.Abs(xbis_neu-xb_neu)<toleranz)
				{
					kantenzahl = delKante(kantenmenge, kantenzahl, aktKante);
					return kantenzahl;
				}

				// The stored edge is interval 1 and the new edge is interval 2, so ERSTE refers to
				// the stored edge.
				verschnitten = VerschneideZweiSortierteKanten
					(ref xvon_neu, ref xbis_neu, ref xv_neu, ref xb_neu, toleranz);

				dreheEineKante(ref xvon_neu, ref yvon_neu, ref xbis_neu, ref ybis_neu, winkelaus);
				dreheEineKante(ref xv_neu, ref yv_neu, ref xb_neu, ref yb_neu, winkelaus);

				letztKante = kantenmenge[aktKante].nr;
				kantenzahl = delKante(kantenmenge, kantenzahl, aktKante);

				// When one edge splits the other, both surviving pieces come from that edge and
				// must keep its number.
				switch (verschnitten)
				{
					case ERSTE_KANTE_TEILT_ZWEITE:
						letztKante = neueKante;
						break;

					case ZWEITE_KANTE_TEILT_ERSTE:
						neueKante = letztKante;
						break;
				}

				// ERSTE_KANTE_VERKUERZT_ZWEITE means the stored edge was wholly covered, and
				// ZWEITE_KANTE_VERKUERZT_ERSTE means the new one was, so the covered edge is not
				// re-inserted.
				if (verschnitten != ERSTE_KANTE_VERKUERZT_ZWEITE)
				{
					kantenzahl = VereinigeKanten (kantenmenge, kantenzahl, letztKante,
						xvon_neu, yvon_neu, xbis_neu, ybis_neu);
				}

				if (verschnitten != ZWEITE_KANTE_VERKUERZT_ERSTE)
				{
					kantenzahl = VereinigeKanten (kantenmenge, kantenzahl, neueKante,
						xv_neu, yv_neu, xb_neu, yb_neu);
				}

				// Only the first overlapping stored edge is handled here; the recursive calls deal
				// with any others.
				return kantenzahl;
			}

			// With no collinear overlap, the edge is stored with its original, unrotated
			// coordinates.
			kantenzahl = addKante
				(kantenmenge, kantenzahl, neueKante, xvon, yvon, xbis, ybis);

			return kantenzahl;
		}

		/// <summary>
		/// Rotating each edge horizontal keeps distances to the origin, which is the tested point,
		/// so |yv| is the distance to the line. That distance is used when the ends lie on opposite
		/// sides of x = 0, and otherwise the nearer endpoint's distance is used: ends (1,-0.5) and
		/// (-2,-0.5) after rotation give 0.5. The limit shrinks with each closer edge found.
		/// </summary>
		private static Int32 ErmittleKanteMitKleinstemAbstand
			(Teilkante_t[] kantenmenge, Int32 kantenzahl, Double kleinsterAbstand)
		{
			Int32 aktKante;

			Int32 ausgewKante = NICHT_VORHANDEN;
			Double xv, yv, xb, yb, temp;

			Winkel_t winkel;

			for (aktKante = 0; aktKante < kantenzahl; aktKante++)
			{
				xv = kantenmenge[aktKante].xv;
				yv = kantenmenge[aktKante].yv;
				xb = kantenmenge[aktKante].xb;
				yb = kantenmenge[aktKante].yb;

				winkel = WinkelEinerKante(xv, yv, xb, yb);
				dreheEineKante(ref xv, ref yv, ref xb, ref yb, winkel);

				if (Math.Abs(yv)>kleinsterAbstand)
					continue;
				if ((xv>kleinsterAbstand) && (xb>kleinsterAbstand))
					continue;
				if ((xv<-kleinsterAbstand) && (xb<-kleinsterAbstand))
					continue;
				if (((xv>0.0) && (xb<0.0)) || ((xv<0.0) && (xb>0.0)))
					temp = Math.Abs(yv);
				else
				{
					if (Math.Abs(xv)>Math.Abs(xb))
						temp = Math.Sqrt((xb*xb)+(yb*yb));
					else
						temp = Math.Sqrt((xv*xv)+(yv*yv));
				}

				if (temp < kleinsterAbstand)
				{
					kleinsterAbstand = temp;
					ausgewKante = kantenmenge[aktKante].nr;
				}
			}

			return ausgewKante;
		}

		/// <summary>
		/// punkte holds kantenzahl + 1 vertices as x, y pairs, the last repeating the first. The
		/// result is the index of an edge the point lies on, or else inside or outside according to
		/// the parity of the ray crossings.
		/// </summary>
		private static Int32 LagePunktInPolygon
			(Double[] punkte, Int32 kantenzahl, Double punkt_x, Double punkt_y, Double halbeRandbreite)
		{
			Double Alpha, x_punkt, x_jetzt, x_naechst, y_punkt, hilf;
			Double x_hilf, y_hilf, qhilf, rhilf, absHilf, Sinus, Cosinus;
			Double kurz_eins, lang_jetzt, lang_naechst;
			/*	x_jetzt, absHilf    = 1. Punkt der Teilstrecke relativ zum Punkt
				x_naechst, Alpha    = 2. Punkt der Teilstrecke relativ zum Punkt
				x_punkt, y_punkt    = Richtung der Teilstrecke   */

			Double toleranz = 1.0E-9;

			Int32 Schnittpunktanzahl = 0;
			Int32 TeilPolygon_Kante;
			Int32 i, ii;

			LKPoint.Teilkante_t[] KantenMenge = new Teilkante_t[MAX_TEILKANTEN];
			Int32 KantenZahl = 0;

			if (punkt_x > 0.0)
				hilf = punkt_x;
			else
				hilf = -punkt_x;
			if (punkt_y > 0.0)
				absHilf = punkt_y;
			else
				absHilf = -punkt_y;

			// The tolerance of 1e-9 is scaled by the larger absolute point coordinate once that
			// exceeds 1, and the boundary band is never narrower than the tolerance.
			if (hilf > absHilf) absHilf = hilf;
			if (absHilf>1.0)
			{
				toleranz *= absHilf;
			}
			if (halbeRandbreite<toleranz)
				halbeRandbreite = toleranz;
			// Fewer than three edges, or a closing point that misses the first point by more than
			// the band, count as outside.
			if (kantenzahl < 3)
				return PUNKT_AUSSERHALB;
			x_hilf = punkte[kantenzahl + kantenzahl];
			y_hilf = punkte[kantenzahl + kantenzahl +1];
			if (Math.Abs(punkte[0] - x_hilf) > halbeRandbreite)
				return PUNKT_AUSSERHALB;
			if (Math.Abs(punkte[1] - y_hilf) > halbeRandbreite)
				return PUNKT_AUSSERHALB;
			// The closing point is set to the exact first point so that the last edge closes the
			// ring; the caller's values, saved in x_hilf and y_hilf, are written back after the
			// loop.
			punkte[2*kantenzahl] = punkte[0];
			punkte[2*kantenzahl+1] = punkte[1];

			for (TeilPolygon_Kante = 0; TeilPolygon_Kante < kantenzahl; TeilPolygon_Kante++)
			{
				// absHilf and Alpha are the y offsets of the edge's ends from the point; edges
				// wholly above or below the band neither cross the ray nor touch the point.
				absHilf = punkte[TeilPolygon_Kante+TeilPolygon_Kante+1];
				Alpha = punkte[TeilPolygon_Kante+TeilPolygon_Kante+3];
				absHilf = absHilf - punkt_y;
				Alpha = Alpha - punkt_y;

				if ((absHilf > halbeRandbreite) && (Alpha > halbeRandbreite))
					continue;
				if ((absHilf < -halbeRandbreite) && (Alpha < -halbeRandbreite))
					continue;

				x_jetzt = punkte[TeilPolygon_Kante + TeilPolygon_Kante]     - punkt_x;
				x_naechst = punkte[TeilPolygon_Kante+TeilPolygon_Kante+2] - punkt_x;
				if ( (x_jetzt < -halbeRandbreite) && (x_naechst < -halbeRandbreite))
					continue;
				// Ends on opposite sides of y = 0 cross the ray, and an end at exactly y = 0
				// counts as above, so a vertex on the ray is counted by one of its edges when the
				// boundary passes through it.
				if ((x_jetzt > halbeRandbreite) && (x_naechst > halbeRandbreite) &&
					(((absHilf >= 0.0) && (Alpha < 0.0)) || ((Alpha >= 0.0) && (absHilf < 0.0))))
				{
					Schnittpunktanzahl++;
					continue;
				}
				// (x_punkt, y_punkt) is the edge direction. Rotating by it gives kurz_eins, the
				// signed distance of the point from the edge's line, and lang_jetzt and
				// lang_naechst, the positions of the ends along that line.
				x_punkt = x_jetzt - x_naechst;
				y_punkt = absHilf - Alpha;
				qhilf = Math.Abs(x_punkt);
				rhilf = Math.Abs(y_punkt);
				if ((rhilf<toleranz) && (qhilf<toleranz))
					continue;
				hilf = Math.Sqrt(x_punkt*x_punkt + y_punkt*y_punkt);
				Sinus = y_punkt/hilf;
				Cosinus = x_punkt/hilf;
				kurz_eins = absHilf*Cosinus - x_jetzt*Sinus;
				lang_jetzt =   absHilf*Sinus  + x_jetzt*Cosinus;
				lang_naechst = Alpha*Sinus  + x_naechst*Cosinus;

				// The point is off this edge's band, so the edge only affects parity: it counts if
				// its x at y = 0, x_jetzt - absHilf*x_punkt/y_punkt, is positive. Ends (1,-1) and
				// (3,1) give 2.
				if ((Math.Abs(kurz_eins)>halbeRandbreite) ||
					((lang_jetzt>halbeRandbreite) && (lang_naechst>halbeRandbreite)) ||
					((lang_jetzt<-halbeRandbreite) && (lang_naechst<-halbeRandbreite)))
				{
					if (rhilf > toleranz)
					{
						if (((absHilf < 0.0) && (Alpha < 0.0)) || ((absHilf >= 0.0) && (Alpha >= 0.0)))
							continue;
						if (x_jetzt - absHilf*x_punkt/y_punkt <= 0.0)
							continue;
						Schnittpunktanzahl++;
					}
					continue;
				}

				// The point lies within this edge's band, so the edge goes into the set, where
				// collinear stretches traversed twice cancel out.
				KantenZahl = VereinigeKanten
					(KantenMenge, KantenZahl, TeilPolygon_Kante, x_jetzt, absHilf, x_naechst, Alpha);
			}

			punkte[2*kantenzahl] = x_hilf;
			punkte[2*kantenzahl+1] = y_hilf;

			ii = ErmittleKanteMitKleinstemAbstand
				(KantenMenge, KantenZahl, halbeRandbreite);
			if (ii != NICHT_VORHANDEN)
			{
				i = ii;
			}
			else
			{
				if ((Schnittpunktanzahl % 2) == 0)
				{
					i = PUNKT_AUSSERHALB;
				}
				else
				{
					i = PUNKT_INNERHALB;
				}
			}

			return i;
		}

		/// <summary>
		/// Die Funktion berechnet die Lage eines Punkts im Polygon.
		/// </summary>
		/// <param name="punkte">Koordinaten x,y der Polygonpunkte, letzter Punkt gleich erstem Punkt</param>
		/// <param name="ianz">Anzahl der Koordinatenwerte</param>
		/// <param name="x">x-Koordinate des Punkts</param>
		/// <param name="y">y-Koordinate des Punkts</param>
		/// <param name="tol">Toleranz</param>
		/// <returns> lagetyp : 3 Corner point; 2 Edge point; 1 Inner point; 0 Outer point </returns>
		public static Int32 IsPointInPolygon(Double[] punkte, Int32 ianz, Double x, Double y, Double tol)
		{
			// ianz counts coordinate values including the repeated closing point, so a square
			// given as 5 points (ianz 10) has 4 edges. An edge index is doubled into its start
			// point's offset: for edge 1, punkte[2..3] and then punkte[4..5] are checked, and a
			// match within tol gives 3, otherwise 2.
			Int32 lagetyp = LagePunktInPolygon(punkte, ianz/2-1, x, y, tol);

			switch (lagetyp)
			{
				case PUNKT_AUSSERHALB:
					lagetyp = 0;
					break;

				case PUNKT_INNERHALB:
					lagetyp = 1;
					break;

				default:
					lagetyp = lagetyp + lagetyp;
					if ((Math.Abs(punkte[lagetyp] - x) < tol) && (Math.Abs(punkte[lagetyp+1] - y) < tol))
						lagetyp = 3;
					else
					{
						lagetyp = lagetyp + 2;
						if ((Math.Abs(punkte[lagetyp] - x) < tol) && (Math.Abs(punkte[lagetyp+1] - y) < tol))
							lagetyp = 3;
						else
							lagetyp = 2;
					}
					break;
			}
			return	(lagetyp);
		}

		/// <summary>
		/// Signed perpendicular distance from (XN, YN) to the line through A and B, positive above
		/// the line. A line that is vertical within toleranz gives XA - XN instead, positive when
		/// the point lies left of it. A (0,0), B (2,2) and N (0,2) give slope 1 and 2/sqrt(2) ≈
		/// 1.414.
		/// </summary>
		public static Double AbstandPunktvonLinie(Double XA, Double YA, Double XB, Double YB, Double XN, Double YN, Double toleranz)
		{
			Double hilf=0;
			if (Math.Abs(XA-XB)<toleranz)
				hilf=XA-XN;
			else
			{
				Double gradient=(YA-YB)/(XA-XB);
				hilf=(-gradient*XN + YN - (YA-gradient*XA))/(Math.Sqrt(gradient*gradient+1));
			}
			return hilf;
		}

		#endregion
	}
}
