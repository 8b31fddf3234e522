/*
 * Pairs an int merchant ID and a format string with a string-to-string dictionary of
 * customizations.
 */
using System.Collections.Generic;

namespace lorbeLor.Models
{
    public class CustomizedMerchant
    {
        public int MerchantID { get; set; }
        public string ObjectFormat { get; set; }
        public Dictionary<string, string> AmbassadorCustomizations { get; set; }
    }
}
