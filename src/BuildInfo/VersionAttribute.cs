using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BuildInfo {
    [ComVisible(true)]
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    internal class VersionAttribute : Attribute {
        private readonly DateTime lastUpdate;
        public VersionAttribute(string lastUpdate) {
            // Day first, then month, then a four-digit year, all zero padded; any other format
            // throws FormatException when the attribute is built.
            this.lastUpdate = DateTime.ParseExact(lastUpdate, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        public DateTime LastUpdate => lastUpdate;

    }
}
