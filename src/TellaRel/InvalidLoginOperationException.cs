/*
 * Exception type for login operations that are invalid in the current state; it derives from
 * InvalidOperationException.
 */
using System;

namespace TellaRel
{
	public class InvalidLoginOperationException : InvalidOperationException
	{
		public InvalidLoginOperationException(string message) : base(message){}
		/// <summary>
		/// Reads innerException.Message, so a null argument throws NullReferenceException before
		/// the base constructor runs.
		/// </summary>
		public InvalidLoginOperationException(Exception innerException) : base(innerException.Message, innerException) { }
		public InvalidLoginOperationException(string message, Exception innerException) : base(message, innerException) { }
	}
}
