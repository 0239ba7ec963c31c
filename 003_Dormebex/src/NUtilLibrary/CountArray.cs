using System;
using System.Collections.Generic;

namespace Dormebex.NUtilLibrary
{
	[Serializable()]
	//Schutz gegen Fehler
	//1. open und close
	//2. 2 Objekt(key) gleichzeitig zulässig, 1 davon als double;
	//3. Trennung zwischen Speciel Object und Normal Object
	//4. AddCountObject wird meistens mit Special Object hinzufügen
	public class CountArray : ICloneable, IDisposable
	{
		public List<int> m_Counter;
		public List<float> m_Values;

		[NonSerialized]
		private bool isDisposed = false;
		public CountArray()
		{
			m_Counter = new List<int>();
			m_Values = new List<float>();
		}

		virtual public void Dispose()
		{
			if (isDisposed==false)
			{
				isDisposed = true;
				m_Counter.Clear();
				m_Values.Clear();
			}
		}

		/// <summary>
		/// View Counter data array
		/// </summary>
		List<int> Counter
		{
			get
			{
				return m_Counter;
			}
 		}

		/// <summary>
		/// View Values data array
		/// </summary>
		List<float> Values
		{
			get
			{
				return m_Values;
			}
 		}

		/// <summary>
		/// add new Object
		/// can be use to add Special Object
		/// </summary>
		/// <param name="count"></param>
		/// <param name="single"></param>
		public void AddCountObject(int count, Single single)
		{
			if (count<0)
			{
				// Adding a special key that already exists replaces its value, so each negative
				// key occurs at most once.
				int indexSpecial = IsSpecialObject(count);
				if (indexSpecial>-1)
				{
					m_Values[indexSpecial] = single;
					return;
				}
			}
			m_Counter.Add(count);
			m_Values.Add(single);
		}

		/// <summary>
		/// numbre of Special Object
		/// </summary>
		Int32 CountOfSpecialProperty
		{
			get
			{
				Int32 number= 0;
				foreach (int i in m_Counter)
					if (i<0)
						number++;
				return	number;
			}
		}

		/// <summary>
		/// numbre of entire objects
		/// </summary>
		public Int32 CountOfProperty
		{
			get
			{
				return m_Counter.Count - CountOfSpecialProperty;
			}
		}

		public List<float> GetListOfAllValues()
		{
			List<float> listOfValues = new List<float>();

			if ( m_Counter == null||m_Values == null||m_Counter.Count==0  ||
				m_Counter.Count !=m_Values.Count) { return listOfValues; }

			for (int i = 0; i < m_Counter.Count; i++)
			{
				if(m_Counter[i] == 0 ){ continue; }
				// Negative and zero counts add nothing, since the inner loop does not run.
				for (int j = 0; j < m_Counter[i]; j++)
				{
					listOfValues.Add(m_Values[i]);
				}
			}
			return	listOfValues;
		}

		public void AddCountObject(Single single)
		{
			// Calls the (Single, bool) overload, which extends the last run if its value is equal.
			AddCountObject(single, false);
		}

		/// <summary>
		/// Add a new object with his value
		/// </summary>
		/// <param name="single"></param>
		/// <param name="alwaysnew"></param>
		public void AddCountObject(Single single, bool alwaysnew)
		{
			// A new run starts when the list is empty, the last entry is special, the value
			// differs, or alwaysnew is set. Example: adding 2,2,3 gives counts [2,1] and values
			// [2,3].
			if ((m_Counter.Count == 0 || m_Counter[m_Counter.Count-1] < 0 || m_Values[m_Values.Count-1].Equals(single) == false)
                || alwaysnew)
			{  //new Property
				m_Counter.Add(1);
				m_Values.Add(single);
			}
			else
			{ //existing Property
				m_Counter[m_Values.Count-1]++;
			}
		}

		/// <summary>
		/// Get a Value by index
		/// </summary>
		/// <param name="index"></param>
		public Single GetObject(Int32 index)
		{
			// Walks the runs until index falls inside one. Example: counts [2,3] map index 0-1 to
			// the first value and 2-4 to the second. An index past the end returns 0.
			if (m_Counter.Count>CountOfSpecialProperty)
			{
				bool startZero = true;
				int counterIndex = 0;
				for (int i = 0; i < m_Counter.Count; i++)
				{
					if (m_Counter[i]<0)
					{ //this is special object
						continue;
					}
					// A zero count on the first normal run means that value applies to every
					// index.
					if (startZero== true && m_Counter[i]==0)
					{ //this is count without object
						startZero = true;
						return m_Values[i];
					}
					startZero = false;
					counterIndex += m_Counter[i];
					if (index < counterIndex)
					{
						return m_Values[i];
					}
				}
			}
			return 0f;
		}

		/// <summary>
		/// index counts normal runs only, and skips special entries.
		/// </summary>
		public Int32 GetCounterObject(Int32 index)
		{
			int normalIndex = 0;
			for (int i = 0; i < m_Counter.Count; i++)
			{
				if (m_Counter[i]<0)
				{ //this is special object
					continue;
				}
				if (index == normalIndex)
					return m_Counter[i];
				normalIndex++;
			}
			return 0;
		}

		/// <summary>
		/// Returns true only when the first normal run has count 0, which GetObject treats as one
		/// value for all indices.
		/// </summary>
		public Boolean AllObjectAreEqual()
		{
			for (int i = 0; i < m_Counter.Count; i++)
			{
				if (m_Counter[i]<0)
				{ //this is special object
					continue;
				}
				//only by first Objectgroup
				if (m_Counter[i]==0)
					return true;
				break;
			}
			return false;
		}

		public void AddObjectList(CountArray nl)
		{ //Nur normaler Array kann mit dieser Methode hinzugefügt werden
			// Special entries of nl are skipped. Normal runs are appended unmerged.
			for (int i = 0; i < nl.Counter.Count; i++)
			{
				if (nl.Counter[i] < 0) { continue; }
				AddCountObject(nl.Counter[i], nl.Values[i]);
			}
		}

		/// <summary>
		/// Szecial Object (key less 0) can be added and viewed only with
		/// AddCountObject(int key,Single single)
		/// and
		/// GetSpecialObject(key)
		/// *******************************************
		/// View entire Object(Counter with inherent Value)
		/// according to index,maximum of index is CountOfValue
		/// without SpecialObject
		/// *******************************************
		/// </summary>
		/// <param name="key"></param>
		public Single GetSpecialObject(int key)
		{
			for (int i = 0; i < m_Counter.Count; i++)
				if (m_Counter[i] == key && m_Counter[i]<0)
					return m_Values[i];
			return 0f;
		}

		public Int32 IsSpecialObject(int key)
		{
			for (int i = 0; i < m_Counter.Count; i++)
			{
				if (m_Counter[i] == key && m_Counter[i]<0)
					return i;
			}
			return -1;
		}

		public void SetObject(Int32 index, Single value)
		{
			// index is the raw position in the lists, with special entries included.
			if (index<0 || index>= m_Counter.Count)
			{
				throw new IndexOutOfRangeException();
			}
			m_Values[index] = value;
		}

		/// <summary>
		/// Clone CountArray.
		/// </summary>
		public object Clone()
		{
			// Both lists are copied element by element, so the clone shares no list with the
			// original.
			CountArray clonedArray = new CountArray();

			for (int i=0; i<m_Counter.Count; i++)
				clonedArray.m_Counter.Add(m_Counter[i]);

			for (int i=0; i<m_Values.Count; i++)
				clonedArray.m_Values.Add(m_Values[i]);

			return clonedArray;
		}
	}
}
