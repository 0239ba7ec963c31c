/*
 * Holds an integer begin/end pair with value equality. The == operator compares both fields,
 * treats two nulls as equal and one null as unequal, and Equals and GetHashCode use the same two
 * fields.
 */
using System;
using System.Diagnostics;

namespace Dormebex.NUtilLibrary
{
    [Serializable]
    [DebuggerDisplay("Begin= {begin}; End= {end}")]
	public class CElementEdge : ICloneable
	{
		public	int	begin;
		public	int	end;

		#region Constructors

        public CElementEdge(int b0, int e0)
        {
            this.begin = b0;
            this.end = e0;
        }

        public CElementEdge()
        {
            this.begin = 0;
            this.end = 0;
        }
		#endregion
		#region Public methods

		public virtual object Clone()
		{
            return new CElementEdge(this.begin, this.end);
		}

		public	override int GetHashCode()
		{
			// Multiplication binds tighter than XOR, so begin 1 and end 2 give 397 ^ 2 = 399.
			return this.begin * 397 ^ this.end;
		}

		public static bool operator == (CElementEdge left, CElementEdge right)
		{
			// The casts to object force reference comparison, so the check does not call this
			// operator again.
			if ((object)left == (object)right)
				return true;
			if ((object)left == null || (object)right == null)
				return false;
			if (left.begin != right.begin || left.end != right.end)
				return false;
			return true;
		}

		public static bool operator != (CElementEdge left, CElementEdge right)
		{
			return ! (left == right);
		}


        public override bool Equals(object obj)
        {
            // A non-edge obj becomes null through as, so the comparison returns false.
            return (this == (obj as CElementEdge));
        }
        #endregion
    }
}
