/*
 * General exception type for login failures.
 */
using System;

namespace TellaRel
{
	public class LoginException : Exception
	{
		public LoginException(string message) : base(message){}
		/// <summary>
		/// Copies the inner exception's message, so a null argument throws NullReferenceException.
		/// </summary>
		public LoginException(Exception innerException) : base(innerException.Message, innerException) { }
		public LoginException(string message, Exception innerException) : base(message, innerException) { }
	}
}
