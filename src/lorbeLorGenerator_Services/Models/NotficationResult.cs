/*
 * Tallies a notification run: a long total, int sent, not-sent and unknown counts, and successes
 * and failures per device type.
 */
namespace lorbeLor.Models
{
    public class NotficationResult
    {
        public long Total { get; set; }
        public int Sent { get; set; }
        public int NotSent { get; set; }
        public int Unknown { get; set; }
        public int SuccessIphones { get; set; }
        public int FailedIphones { get; set; }
        public int SuccessAndroid { get; set; }
        public int FailedAndroid { get; set; }
    }
}
