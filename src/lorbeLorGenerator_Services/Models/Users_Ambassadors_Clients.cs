/*
 * Links a client to an ambassador by their decimal user IDs and repeats both names and mobile
 * numbers, with status, dates as strings and an int cycle.
 */
namespace lorbeLor.Models
{
    public class Users_Ambassadors_Clients
    {
        public decimal ClientUserID { get; set; }
        public decimal AmbassadorUserID { get; set; }
        public string AmbassadorName { get; set; }
        public string ChildName { get; set; }
        public string AmbassadorMobileNO { get; set; }
        public string ChildMobileNO { get; set; }
        public string Status { get; set; }
        public string DateAdded { get; set; }
        public string DateTreated { get; set; }
        public int cycle { get; set; }
    }
}
