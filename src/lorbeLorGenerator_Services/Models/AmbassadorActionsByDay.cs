/*
 * Carries a decimal user ID, a description, extra text and an int week number.
 */
namespace lorbeLor.Models
{
    public class AmbassadorActionsByDay
    {
        public decimal UserID { get; set; }
        public string Description { get; set; }
        public string AdditionalInfo { get; set; }
        public int Weekof { get; set; }
    }
}
