/*
 * Wraps a PayLoadData under Aps alongside a string ID of its own.
 */
namespace lorbeLor.Models
{
    public class IphonePayLoadData
    {
        public PayLoadData Aps { get; set; }
        public string ID { get; set; }
    }
}
