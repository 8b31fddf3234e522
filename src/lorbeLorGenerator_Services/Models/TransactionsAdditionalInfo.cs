/*
 * Pairs a transaction id with its extra-info text and an int receiver id.
 */
namespace lorbeLor.Models
{
    public class TransactionsAdditionalInfo
    {
        public long TranSimID { get; set; }
        public string AdditionalInfo { get; set; }
        public int ReceiverID { get; set; }
    }
}
