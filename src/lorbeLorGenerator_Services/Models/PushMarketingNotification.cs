/*
 * Holds one notification record with a decimal ID, a subject, a thread ID, a creation date as
 * text, and a long count and type.
 */
namespace lorbeLor.Models
{
    public class PushMarketingNotification
    {
        public decimal ID { get; set; }
        public string Subject { get; set; }
        public string ThreadID { get; set; }
        public string DateCreated { get; set; }
        public long Count { get; set; }
        public long Type { get; set; }
    }
}
