/*
 * Assembly-level attribute that parses a release date from a day/month/year string when the
 * attribute is constructed.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BuildInfo
{
	[AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = false), ComVisible(true)]
	internal class ReleaseDateAttribute : Attribute
	{
		private readonly DateTime releaseDate;

		public ReleaseDateAttribute(string buildDate)
		{
			// Any string not in the exact dd/MM/yyyy shape throws FormatException when the
			// attribute is read through reflection.
			releaseDate = DateTime.ParseExact(buildDate, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
		}

		public DateTime ReleaseDate
		{
			get
			{
				return releaseDate;
			}
		}
	}
}
