/*
 * Declares an event signature and its arguments for reporting an exception to subscribers.
 */
using System;

namespace JallaBex.Events
{
	public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

	public class ErrorEventArgs : EventArgs
	{
		public ErrorEventArgs(Exception exception)
		{
			Exception = exception;
		}

		public Exception Exception { get; private set; }
	}
}
