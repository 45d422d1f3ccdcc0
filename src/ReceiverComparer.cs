using System;
using System.Collections;
using System.Collections.Generic;

namespace Trunking_Recorder
{
    /// <summary>
    /// Display order of the voice receiver list: receiver name (case ignored), then VCO as a number,
    /// so VCO 2 comes before VCO 10; the key breaks any tie so two entries are never equal.
    /// </summary>
    public class ReceiverComparer : IComparer<DictionaryEntry>
    {
        public int Compare(DictionaryEntry x, DictionaryEntry y)
        {
            talkgroup a = (talkgroup)x.Value;
            talkgroup b = (talkgroup)y.Value;
            int result = string.Compare(a.receiver, b.receiver, StringComparison.OrdinalIgnoreCase);
            if (result == 0)
            {
                result = a.receiverVCO.CompareTo(b.receiverVCO);
            }
            if (result == 0)
            {
                result = string.CompareOrdinal((string)x.Key, (string)y.Key);
            }
            return result;
        }
    }
}
