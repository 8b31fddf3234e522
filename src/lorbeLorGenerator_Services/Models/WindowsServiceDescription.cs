/*
 * One service row as plain properties: id, name, status, srv_TreatedBy, priority, and DateTime
 * values for creation and last processing.
 */
using System;

namespace lorbeLor.Models
{
    public class WindowsServiceDescription
    {
        public int id { get; set; }
        public DateTime srv_dateCreated { get; set; }
        public DateTime srv_dateProcessed { get; set; }
        public string srv_name { get; set; }
        public string srv_status { get; set; }
        public int srv_TreatedBy { get; set; }
        public int priority { get; set; }
    }
}
