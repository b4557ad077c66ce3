/*
 * Thrown by HttpExtensions.SendAsync when the server answers 400: the request payload itself is
 * wrong, so retrying cannot help (obfuscated W4oF.M4oH).
 */
using System;
using System.Net;

namespace NetworkErrors
{
	public class NetworkFatalException : Exception
	{
		public NetworkFatalException(WebException inner) : base(inner.Message, inner)
		{
		}
	}
}
