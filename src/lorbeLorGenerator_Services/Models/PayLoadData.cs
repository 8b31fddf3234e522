/*
 * Holds an alert string and an ID, and serves as IphonePayLoadData.Aps.
 */
namespace lorbeLor.Models
{
    public class PayLoadData
    {
        public string alert { get; set; }
        public string ID { get; set; }
    }
}
