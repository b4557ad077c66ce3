using System.Runtime.InteropServices;

namespace BriroTixAdminHelper
{
	// native interop struct, returned by the admin helper process
	[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class AdminHelperResponse
	{
		/// <summary>
		/// Field order and types fix the 8-byte marshalled layout, which both processes must agree
		/// on.
		/// </summary>
		public int ResultCode;
		public int ResultValue;
	}
}
