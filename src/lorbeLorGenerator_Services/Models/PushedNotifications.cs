/*
 * Holds a decimal ID, a data string, a thread ID and a creation date as text.
 */
namespace lorbeLor.Models
{
    public class PushedNotifications
    {
        public decimal ID { get; set; }
        public string Data { get; set; }
        public string ThreadID { get; set; }
        public string DateCreated { get; set; }
    }
}
