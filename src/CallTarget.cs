/*
 * Holds one call target's id, label and tag as public fields.
 */
namespace Trunking_Recorder
{
    public class CallTarget
    {
        public string targetid;

        public string targetlabel;

        public string targettag;
    }
}
