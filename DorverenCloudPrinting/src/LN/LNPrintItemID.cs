/*
 * Identifies an LN print item by a timestamp and sequence pair. The "timestamp:sequence" text is
 * passed to the base class, and instances are compared by the two numbers.
 */
namespace Dorveren.Cloud.Printing.LN
{
    public class LNPrintItemID : PrintItemID
    {
        private int timestamp = 0;
        private int sequence = 0;

        public int Timestamp { get { return timestamp; } }

        public int Sequence { get { return sequence; } }

        public LNPrintItemID(int timestamp, int sequence)
            : base(string.Format("{0}:{1}", timestamp, sequence))
        {            
            this.timestamp = timestamp;
            this.sequence = sequence;
        }

        public override bool Equals(object obj)
        {
            LNPrintItemID id = obj as LNPrintItemID;
            // Anything that is not an LNPrintItemID is never equal to this one, even if its base
            // text matches.
            return ((id != null) && (this.timestamp == id.timestamp) && (this.sequence == id.sequence));
        }

        public override int GetHashCode()
        {
            // For example, timestamp 2 and sequence 5 give 2*17+5 = 39.
            return (this.timestamp * 17 + this.sequence);
        }
    }
}
