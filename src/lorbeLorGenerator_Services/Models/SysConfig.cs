/*
 * Holds a single int trigger interval, with no unit set here.
 */
namespace lorbeLor.Models
{
    public class SysConfig
    {
        public int Triggerinterval { get; set; }
    }
}
