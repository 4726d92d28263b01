using System;

namespace GarsaNo
{
	/// <summary>
	/// Raised when an invariant that the code itself keeps is found broken.
	/// </summary>
	public class LogicException : Exception
	{
		public LogicException (string message) : base (message)
		{
		}
	}
}
