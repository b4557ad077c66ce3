using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace j8b
{
    [ComVisible(true)]
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
    class x8o : Attribute
    {
        private readonly DateTime date;

        /// <summary>
        /// Expects a two-digit day, a two-digit month and a four-digit year. Anything else throws
        /// FormatException when the attribute is read.
        /// </summary>
        public x8o(string buildDate)
        {
            date = DateTime.ParseExact(buildDate, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        public DateTime A8E
        {
            get
            {
                return date;
            }
        }
    }
}
