using System;
using System.Security.Cryptography;
using System.Text;

namespace Utils.Telemetry
{
    /// <summary>
    /// Turns an identifying value, such as the machine GUID, into a stable anonymous name, so the
    /// same input always gives the same name and the input itself is not sent.
    /// </summary>
    public static class TelemetryNames
    {
        public static string GetName(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
