/*
 * Builds a password whose length is between Minimum and Maximum inclusive. Next draws the length
 * and then each character from a cryptographic random source.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// Makes random passwords of letters and digits, Minimum to Maximum characters long.
    /// </summary>
    public class PasswordGenerator
    {
        /// <summary>
        /// The set has 56 characters and leaves out l, o, I, O, 0 and 1.
        /// </summary>
        private const string Characters = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private readonly RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();

        public int Minimum { get; set; }
        public int Maximum { get; set; }

        public string Generate()
        {
            // With Minimum 7 and Maximum 8, Next(2) gives 0 or 1, so the length is 7 or 8. If
            // Maximum is Minimum - 1, the range is zero and the modulo throws
            // DivideByZeroException.
            int length = Minimum + Next(Maximum - Minimum + 1);
            StringBuilder password = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                password.Append(Characters[Next(Characters.Length)]);
            }
            return password.ToString();
        }

        private int Next(int range)
        {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)range);
        }
    }
}
