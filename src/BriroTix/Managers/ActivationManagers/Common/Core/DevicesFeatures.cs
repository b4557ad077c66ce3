using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace BriroTix.Managers.ActivationManagers.Common.Core
{
    public static class DevicesFeatures
    {
        private static readonly x4Aw.R4AV Log = new x4Aw.R4AV("1B3MB");

        /// <summary>
        /// Builds a brace-wrapped, GUID-shaped id from an MD5 hash of the baseboard manufacturer
        /// string. The same manufacturer text always gives the same id.
        /// </summary>
        public static string GetLegacyMachineId()
        {
            string mothrEboard = L47R.K47g.Y47y(L47R.K47g.O4Pp.ManufacturerBaseBoard);

            string sha256;

            using (var md5 = MD5.Create())
            {
                // ASCII encoding turns any non-ASCII character into '?', so names that differ only
                // in such characters hash the same.
                var bytes = Encoding.ASCII.GetBytes(mothrEboard);
                var hashBytes = md5.ComputeHash(bytes);

                var builder = new StringBuilder();
                foreach (var hashByte in hashBytes)
                {
                    builder.Append(hashByte.ToString("X2"));
                }

                sha256 = builder.ToString();
            }

            var conceptBuilder = new StringBuilder();

            conceptBuilder.Append("{");
            // The 32 uppercase hex digits split 8-4-4-4-12 at offsets 0, 8, 12, 16 and 20, so
            // every digit is used once.
            var data1 = sha256.Substring(0, 8);
            var data2 = sha256.Substring(8, 4);
            var data3 = sha256.Substring(12, 4);
            var data4 = sha256.Substring(16, 4);
            var data5 = sha256.Substring(20, 12);

            conceptBuilder.Append($"{data1}-");
            conceptBuilder.Append($"{data2}-");
            conceptBuilder.Append($"{data3}-");
            conceptBuilder.Append($"{data4}-");
            conceptBuilder.Append($"{data5}}}");

            return conceptBuilder.ToString();
        }

        /// <summary>
        /// Returns null when r47d gives nothing, so callers must supply their own fallback.
        /// </summary>
        public static string GetMachineId()
        {
            var mothrEboard = L47R.K47g.r47d();
            if (mothrEboard == null)
            {
                Log.d43N("WY1EM");
                return null;
            }
            return $"{{{mothrEboard.ToUpper()}}}";
        }

        //normalized MachineId in lowercase
        public static string GetNormalizedMachineId()
        {
            var motherBoard = L47R.K47g.r47d();
            if (motherBoard == null)
            {
                Log.d43n("ZZ0LX");
                motherBoard = DevicesFeatures.GetLegacyMachineId();
                if (motherBoard == null)
                {
                    Log.d43N("4H2Y2");
                    return null;
                };
            }

            // Lowercased so that ids match no matter what case the source used.
            return Odz.Kdk.q8X(motherBoard).ToLower();
        }
    }
}
