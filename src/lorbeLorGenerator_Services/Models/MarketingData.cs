/*
 * Holds a device type, a sent flag and a payload string.
 */
namespace lorbeLor.Models
{
    public class MarketingData
    {
        public string DeviceType { get; set; }
        public bool isSent { get; set; }
        public string PayLoad { get; set; }
    }
}
