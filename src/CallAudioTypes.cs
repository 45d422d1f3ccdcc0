/*
 * Maps voice-service codes to display names through a static dictionary shared by all callers;
 * instances hold no state.
 */
using System.Collections.Generic;

namespace Trunking_Recorder
{
    public class CallAudioTypes
    {
        /// <summary>
        /// Two keys, "1" and "P25P1", give the same name; looking up any other key with the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> Voice = new Dictionary<string, string>
        {
            {"A", "Analog"},
            {"P", "ProVoice"},
            {"1", "P25 Phase 1"},
            {"2", "P25 Phase 2"},
            {"?", "Unknown"},
            {"P25P1", "P25 Phase 1" }
        };

        public CallAudioTypes()
        {
        }
    }
}
