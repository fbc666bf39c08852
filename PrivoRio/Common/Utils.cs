using System;
using System.Security.Cryptography;
using System.Text;
using SelnoTra;

namespace PrivoRio.Common
{
    /// <summary>
    /// Logging and file helpers come from SelnoTraCommon.
    /// </summary>
    public class Utils : SelnoTraCommon
    {
        /// <summary>
        /// Answers the page's check: HMAC-SHA256 of the message keyed with connection + userName, in
        /// Base64; null for a null message.
        /// </summary>
        public static string SignMessage(string connection, string userName, string message)
        {
            if (message == null)
            {
                return null;
            }
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(connection + userName)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
            }
        }
    }
}
