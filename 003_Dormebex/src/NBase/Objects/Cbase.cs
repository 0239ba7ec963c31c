/*
 * Holds the shared state of drawable objects (colours, flags, selection and identifiers), a list
 * type that hit-tests them and filters them by ID, and an exception that carries an error number.
 * Subclasses supply copying, bounding rectangles and their own GetSelected, and
 * BaseArray.GetSelected asks the elements from last to first, returning the list index of the
 * first hit.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;

namespace Dormebex.NBase.Objects
{
	[Serializable()]
	public abstract class CBase
	{
		/// <summary>
		/// Flag values for m_Flags; CBase itself never reads them.
		/// </summary>
		public const int	FT_NONE = 0;
		public const int	FT_SELECTABLE = 1;

		protected Color       m_BGColor = Color.White;
		protected Color       m_FGColor = Color.Black;
		public abstract CBase CreateCopy();
		public abstract void  GetBoundingRect(ref Rectangle rect);

		//--- Name:	CBase::CBase (Color Color, Color SelColor, Int32 Flags = 0)
		//--- Zweck:	~Initialisierung d. Objektes
		//--- Feld:	Color, SelColor = anzuzeigende Farbe selektiert/uns., Flags=attribut.
		//***********************************************************************!
		protected Color m_Color;
		protected Color m_SelColor;
		protected int m_Flags;
		protected bool m_Selected;
		protected string m_sIDstring;
		protected string m_sID_Object;
		protected Guid m_ElementID;
		public CBase(Color Color, Color SelColor, int Flags, string strID)
		{
			m_Color    = Color;
			m_SelColor = SelColor;
			m_Flags    = Flags;
			m_Selected = false;
			m_sIDstring = strID;
			m_sID_Object = string.Empty;
		}

		public CBase(Color Color, Color SelColor, Int32 Flags)
		{
			m_Color    = Color;
			m_SelColor = SelColor;
			m_Flags    = Flags;
			m_Selected = false;
			m_sIDstring = string.Empty;
			m_sID_Object = string.Empty;
			m_ElementID = Guid.Empty;
		}

		public CBase(Color Color, Color SelColor) : this(Color, SelColor, FT_NONE)
		{
		}
		//***********************************************************************!
		//--- Name:	CBase::CBase (CBase& Base)
		//--- Zweck:	Initialisierung d. Objektes
		//--- Feld:	Base = Referenz zum zk-Objekt
		public CBase(CBase Base)
			{
				// Copies every per-object field; m_BGColor and m_FGColor are not copied and keep
				// their initializer values.
				m_Color = Base.m_Color;
				m_SelColor = Base.m_SelColor;
				m_Flags = Base.m_Flags;
				m_Selected = Base.m_Selected;
				m_sIDstring = Base.m_sIDstring;
				m_sID_Object = Base.m_sID_Object;
				m_ElementID = Base.m_ElementID;
			}
		// ---
		public virtual Color Color
		{
			get
			{
				// A colour equal to the background is reported as the foreground colour: with the
				// defaults, a White object reads back as Black while m_Color stays White.
				return m_Color == m_BGColor ? m_FGColor : m_Color;
			}
			set
			{
				m_Color = value;
			}
		}

		public virtual Color SelColor
		{
			get { return m_SelColor; }
			set { m_SelColor=value;  }
		}

		[DefaultValue(FT_NONE)]
		public virtual int Flags
		{
			get { return m_Flags; }
			set { m_Flags=value;  }
		}

		[DefaultValue(false)]
		public virtual bool  Selected
		{
			get { return m_Selected; }
			set { m_Selected=value;  }
		}

		[DefaultValue("")]
		public virtual string  IDstring
		{
			get { return m_sIDstring; }
			set { m_sIDstring=value;  }
		}

		[DefaultValue("")]
		public virtual string  ID_Object
		{
			get { return m_sID_Object; }
			set { m_sID_Object=value;  }
		}

		[DefaultValue("")]
		public virtual Guid  ElementID
		{
			get { return m_ElementID; }
			set { m_ElementID=value;  }
		}

		/// <summary>
		/// Default hit test that never hits: it clears Base and returns -1, and subclasses report a
		/// hit with a non-negative result.
		/// </summary>
		public virtual int GetSelected(Point point, int Tol, int Flags, ref CBase Base)
		{
			Base = null;
			return -1;
		}
	}


	[Serializable()]
	public class BaseArray : ArrayList
	{
		//--- Name:	ObjectArray::GetSelected
		//--- Zweck:	Ermitteln des letztzeitig selektierten Objektes
		//--- Feld:	point = Punkt, Tol = Toleranzbereich, flags = Attributflags
		//---		Base = Zeiger auf selektiertes Objekt (zurückgeliefert)
		//--- Wert:   Index, bei Not Found: -1
		public virtual int GetSelected(Point point, int Tol, int Flags, ref CBase Base)
		{
			//*******************************************************
			int i, Index = -1;

			// Walks from the end, so the most recently added object wins where several overlap;
			// null entries are skipped, and a non-CBase entry fails the cast.
			for (i = Count-1; i >= 0; i--)
			{
				if (this[i] == null)
					continue;

				if ((Index = ((CBase)this[i]).GetSelected(point, Tol, Flags, ref Base)) >= 0)
				{
					// The element's own result only signals the hit; the list index is returned,
					// with Base as set by the element.
					Index = i;
					break;
				}
			}
			// Base is cleared whenever nothing was hit, even if an element wrote to it.
			if (Index<0)
				Base = null;
			return (Index);
		}

		//---------------------------------------------------------------
		public BaseArray ObjectsWithID(string stringID)
		{
			// Returns a new list of the same object references, in list order, whose IDstring
			// equals stringID by ordinal comparison; null entries are skipped.
			BaseArray tempColBase = new BaseArray();
			foreach (CBase myBase in this)
			{
				if (myBase != null)
				{
					if (myBase.IDstring == stringID )
					{
						tempColBase.Add(myBase);
					}
				}
			}
			return tempColBase;
		}
	}

	//5.7.3 CPolyeder Differenceknoten
	public class GeometryPolyedersDifferenceException : Exception
	{
		private int m_nErrorNr = 0;

		public GeometryPolyedersDifferenceException(int errnr)
		{
			// Uses the default exception message; GetErrorNr reads the number back.
			m_nErrorNr = errnr;
		}

		public GeometryPolyedersDifferenceException(string message, int errnr) : base(message)
		{
			m_nErrorNr = errnr;
		}

		public int GetErrorNr()
		{
			return m_nErrorNr;
		}
	}
}
