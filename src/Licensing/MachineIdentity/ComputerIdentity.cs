/*
 * Builds machine identifiers for licensing. GetUpperMachineId returns the system machine GUID
 * upper-cased in braces, or null when it can't be read. ComputeHashedGuid is the fallback: it
 * shapes an MD5 of the machine fingerprint like a GUID. GetHashedMachineId hashes whichever of the
 * two is available and lower-cases the result.
 */
using System.Security.Cryptography;
using System.Text;
using Logging;
using Platform;

namespace Licensing.MachineIdentity
{
    public static class ComputerIdentity
    {
        private static readonly AppLogger Log = new AppLogger("1B3MB");

        public static string ComputeHashedGuid()
        {
            string fingerprint = WindowNative.ComputeMachineFingerprint(WindowNative.FingerprintOptions.Default);
            string hash;
            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.ASCII.GetBytes(fingerprint));
                StringBuilder builder = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    builder.Append(b.ToString("X2"));
                }
                hash = builder.ToString();
            }

            // The 32 uppercase hex digits are cut 8-4-4-4-12 and wrapped in braces, e.g.
            // 0123456789ABCDEF0123456789ABCDEF becomes {01234567-89AB-CDEF-0123-456789ABCDEF}, the
            // same braced form GetUpperMachineId returns.
            return "{" + hash.Substring(0, 8) + "-" + hash.Substring(8, 4) + "-" + hash.Substring(12, 4) + "-" +
                   hash.Substring(16, 4) + "-" + hash.Substring(20, 12) + "}";
        }

        public static string GetUpperMachineId()
        {
            string machineGuid = WindowNative.GetMachineGuid();
            if (machineGuid == null)
            {
                Log.ErrorCode("WY1EM");
                return null;
            }
            return "{" + machineGuid.ToUpper() + "}";
        }

        public static string GetHashedMachineId()
        {
            string machineId = WindowNative.GetMachineGuid();
            if (machineId == null)
            {
                Log.WarnCode("ZZ0LX");
                machineId = ComputeHashedGuid();
                if (machineId == null)
                {
                    Log.ErrorCode("4H2Y2");
                    return null;
                }
            }
            return Odz.Kdk.q8X(machineId).ToLower();
        }
    }
}
