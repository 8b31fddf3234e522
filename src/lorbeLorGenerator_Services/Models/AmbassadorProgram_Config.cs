/*
 * Plain property bag with no behaviour of its own. It holds int and bool settings prefixed srv_,
 * decimal amounts and int action counts for the demo, first and second cycles, durations, a
 * professional per-user amount and payment day, and demo notification flags with their days.
 */
namespace lorbeLor.Models
{
    public class AmbassadorProgram_Config
    {
        public int srv_minutesToNotifyMaintenance { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set; }
        public decimal Regular_Amountdemocycle { get; set; }
        public decimal Regular_Amountfisrtcycle { get; set; }
        public decimal Regular_Amountsecondcycle { get; set; }
        public int Regular_Actionsdemocycle { get; set; }
        public int Regular_Actionsfisrtcycle { get; set; }
        public int Regular_Actionssecondcycle { get; set; }
        public int Regular_DemoDuration { get; set; }
        public int Regular_CycleDuration { get; set; }
        /// <summary>
        /// Datecreated is text rather than DateTime, so any reader must parse it in the layout the
        /// stored value uses.
        /// </summary>
        public string Datecreated { get; set; }
        public decimal Professional_AmountPerUser { get; set; }
        public int Professional_PaymentDay { get; set; }
        public bool Regular_FirstdemoNotification { get; set; }
        public bool Regular_SeconddemoNotification { get; set; }
        public bool Regular_FirstdemoInbox { get; set; }
        public bool Regular_SeconddemoInbox { get; set; }
        public int Regular_DayofFirstNotification { get; set; }
        public int Regular_DayofSecondNotification { get; set; }
    }
}
