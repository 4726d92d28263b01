/*
 * Exception subclass that adds only a message-taking constructor.
 */
using System;

namespace GarsaNo.Eto
{
	public class KeyRouterException : Exception
	{

		public KeyRouterException (string message) : base (message)
		{
		}
	}
}
