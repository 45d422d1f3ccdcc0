using System;
using System.Collections;
using System.Collections.Generic;

namespace Trunking_Recorder
{
	/// <summary>
	/// Display order of the voice receiver list.
	/// </summary>
	public class ReceiverComparer : IComparer<DictionaryEntry>
	{
		public int Compare(DictionaryEntry x, DictionaryEntry y)
		{
			throw new NotImplementedException();
		}
	}
}
