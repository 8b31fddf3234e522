/*
 * One notification: module name, subject, body, int priority and a date held as text.
 */
namespace lorbeLor.Models
{
    public class Modules_Notifications
    {
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public string date { get; set; }
    }
}
