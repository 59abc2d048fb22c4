/*
 * Checks an exception against an ordered list of filters, each a type test with an optional
 * predicate and action. Handle adds a filter and returns the subclass so calls chain. CanHandle
 * stops at the first filter that accepts, so later matching filters never run their actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JallaBex.Support
{
	public interface IExceptionHandler
	{
		/// <summary>
		/// Returns true when the exception is accepted; an accepting handler has run its action.
		/// </summary>
		bool CanHandle(Exception exception);
	}

	/// <summary>
	/// Collects the exception types a subclass accepts. The first registered match runs its action.
	/// </summary>
	public abstract class ExceptionHandler<TSelf> : IExceptionHandler
		where TSelf : ExceptionHandler<TSelf>
	{
		private readonly List<IExceptionHandler> handlers = new List<IExceptionHandler>();

		public TSelf Handle<TException>() where TException : Exception
		{
			// With no predicate and no action, every exception of TException is accepted and
			// nothing runs.
			return Handle<TException>(null, null);
		}

		public TSelf Handle<TException>(Action<TException> action) where TException : Exception
		{
			return Handle(null, action);
		}

		public TSelf Handle<TException>(Func<TException, bool> predicate, Action<TException> action) where TException : Exception
		{
			handlers.Add(new Handler<TException>(predicate, action));

			// Returns this as TSelf so that chained calls keep the subclass's own methods.
			return (TSelf)this;
		}

		public bool CanHandle(Exception exception)
		{
			return handlers.Any(handler => handler.CanHandle(exception));
		}

		private class Handler<TException> : IExceptionHandler
			where TException : Exception
		{
			private readonly Func<TException, bool> predicate;
			private readonly Action<TException> action;

			internal Handler(Func<TException, bool> predicate, Action<TException> action)
			{
				this.predicate = predicate;
				this.action = action;
			}

			public bool CanHandle(Exception exception)
			{
				var typed = exception as TException;
				// A wrong type, or a predicate returning false, rejects the exception before its
				// action runs.
				if (typed == null || (predicate != null && !predicate(typed)))
					return false;

				action?.Invoke(typed);

				return true;
			}
		}
	}
}
