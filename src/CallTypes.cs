/*
 * Maps call-type codes "0", "1" and "2" to display names in a shared static dictionary.
 */
using System.Collections.Generic;

namespace Trunking_Recorder
{
    public class CallTypes
    {
        public static Dictionary<string, string> Voice = new Dictionary<string, string>
        {
            {"0", "Individual"},
            {"1", "Group"},
            {"2", "Patch"}
        };

        public CallTypes()
        {
        }
    }
}
