/*
 * Checks that ReceiverComparer orders receiver table entries by receiver name, then by VCO number.
 */
using System.Collections;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class ReceiverComparerTests
    {
        private static DictionaryEntry Entry(string receiver, int vco)
        {
            // Keys the entry the same way, as the lowercase receiver followed by the VCO.
            return new DictionaryEntry(receiver.ToLower() + vco, new talkgroup { receiver = receiver, receiverVCO = vco });
        }

        [Fact]
        public void Compare_OrdersByReceiverThenVCONumber()
        {
            ReceiverComparer comparer = new ReceiverComparer();
            // VCO 2 sorts before 10, so VCOs compare as numbers. alpha sorts before Beta, which an
            // ordinal comparison would reverse.
            Assert.True(comparer.Compare(Entry("x", 2), Entry("x", 10)) < 0);
            Assert.True(comparer.Compare(Entry("alpha", 10), Entry("Beta", 1)) < 0);
        }

        [Fact]
        public void Compare_TellsDifferentKeysApart()
        {
            DictionaryEntry a = new DictionaryEntry("a1", new talkgroup { receiver = "A", receiverVCO = 1 });
            DictionaryEntry b = new DictionaryEntry("A1", new talkgroup { receiver = "a", receiverVCO = 1 });
            // Keys that differ only in case must not compare as equal.
            Assert.NotEqual(0, new ReceiverComparer().Compare(a, b));
        }
    }
}
