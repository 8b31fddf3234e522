/*
 * Builds a key of KeyChars characters, each taken from KeyNumbers at an index drawn from a
 * cryptographic random generator.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace lorbeLor
{
    public class KeyGenerator
    {
        public string KeyLetters { get; set; }
        public string KeyNumbers { get; set; }
        public int KeyChars { get; set; }

        // A random string of KeyChars characters drawn from KeyNumbers.
        public string GenerateNumeric()
        {
            StringBuilder key = new StringBuilder(KeyChars);
            byte[] random = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < KeyChars; i++)
                {
                    rng.GetBytes(random);
                    // Four fresh random bytes become a uint reduced modulo the alphabet length;
                    // with ten digits, 1234567890 % 10 = 0 picks KeyNumbers[0]. An empty
                    // KeyNumbers makes the modulo throw DivideByZeroException.
                    key.Append(KeyNumbers[(int)(BitConverter.ToUInt32(random, 0) % (uint)KeyNumbers.Length)]);
                }
            }
            return key.ToString();
        }
    }
}
