/*
 * Holds one row of notification figures: date, text, flag and subject as strings, a long total,
 * two doubles, success and failure counts per device type and overall as ints, and a decimal
 * trigger count.
 */
namespace lorbeLor.Models
{
    public class ExcelNotificationResult
    {
        public string Date { get; set; }
        public string text { get; set; }
        public string Flag { get; set; }
        public string Subject { get; set; }
        public long Total { get; set; }
        public double Accuracy { get; set; }
        public double Dratio { get; set; }
        public int SuccessIphones { get; set; }
        public int FailedIphones { get; set; }
        public int SuccessAndroid { get; set; }
        public int FailedAndroid { get; set; }
        public int TotalSuccess { get; set; }
        public int TotalFailed { get; set; }
        public decimal TriggerCount { get; set; }
    }
}
