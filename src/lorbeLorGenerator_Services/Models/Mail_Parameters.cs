/*
 * Holds an SMTP host string, a decimal port and a sender address, plus a decimal ID.
 */
namespace lorbeLor.Models
{
    public class Mail_Parameters
    {
        public decimal ID { get; set; }
        public string SMTP_IP { get; set; }
        public decimal SMTP_Port { get; set; }
        public string Mail_From { get; set; }
    }
}
