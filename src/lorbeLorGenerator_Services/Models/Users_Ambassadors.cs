/*
 * Holds one ambassador record: decimal user ID, name, mobile number and status, dates kept as
 * strings, an int cycle, and thresholds for specific actions, a decimal minimum amount and minimum
 * users.
 */
namespace lorbeLor.Models
{
    public class Users_Ambassadors
    {
        public decimal AmbassadorUserID { get; set; }
        public string AmbassadorName { get; set; }
        public string AmbassadorMobileNO { get; set; }
        public string Status { get; set; }
        public string DateAdded { get; set; }
        public string DateTreated { get; set; }
        public int cycle { get; set; }
        public int Regular_SpecificActions { get; set; }
        public decimal Professional_MinimumAmount { get; set; }
        public int Professional_MinimumUsers { get; set; }
    }
}
