/*
 * Holds service settings: int minutes and millisecond delay, an auto-switch flag, two dates kept
 * as strings, and two report on/off flags.
 */
namespace lorbeLor.Models
{
    public class StatsGenerator_Config
    {
        public int srv_minutesToNotifyMaintenance { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set; }
        public string LastDatetreated { get; set; }
        public string Datecreated { get; set; }
        public bool AmbassadorReport { get; set; }
        public bool NotificationReport { get; set; }
    }
}
