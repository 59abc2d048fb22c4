using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JallaBex.Exceptions;

namespace JallaBex.Support
{
	/// <summary>
	/// Provides handlers for executions that may throw an exception.
	/// </summary>
	public static class Try
	{
		#region Catch

		/// <summary>
		/// Executes the passed action and ignores any exceptions of the given type.
		/// </summary>
		/// <typeparam name="TException">An exception type that might occur.</typeparam>
		/// <param name="action">The action that may throw an exception.</param>
		public static void Catch<TException>(Action action)
			where TException : Exception
		{
			Try.Of(action)
				.Handle<TException>()
				.Run();
		}

		/// <summary>
		/// Executes the passed action and calls the given routine for any exception of the given type.
		/// </summary>
		/// <typeparam name="TException">An exception type that might occur.</typeparam>
		/// <param name="action">The action that may throw an exception.</param>
		/// <param name="onHandle">A routine that handles an occured exception.</param>
		public static void Catch<TException>(Action action, Action<TException> onHandle)
			where TException : Exception
		{
			Try.Of(action)
				.Handle<TException>(onHandle)
				.Run();
		}

		/// <summary>
		/// Executes the passed function, ignores any exceptions of the given type and returns a default value.
		/// </summary>
		/// <typeparam name="TException">An exception type that might occur.</typeparam>
		/// <typeparam name="TResult">Type of the result of the function.</typeparam>
		/// <param name="function">The function that may throw an exception.</param>
		/// <param name="defaultValue">A default value to return in case of an exception.</param>
		/// <returns>Returns the result of the action respectively the default value in case of an exception.</returns>
		public static TResult Catch<TException, TResult>(Func<TResult> function, TResult defaultValue = default(TResult))
			where TException : Exception
		{
			return Try.Of(function)
				.Handle<TException>()
				.Get(defaultValue);
		}

		/// <summary>
		/// Executes the passed function and calls the given routine for any exception of the given type. Returns a default value in case of an exception.
		/// </summary>
		/// <typeparam name="TException">An exception type that might occur.</typeparam>
		/// <typeparam name="TResult">Type of the result of the function.</typeparam>
		/// <param name="function">The function that may throw an exception.</param>
		/// <param name="onHandle">A routine that handles an occured exception.</param>
		/// <param name="defaultValue">A default value to return in case of an exception.</param>
		/// <returns>Returns the result of the action respectively the default value in case of an exception.</returns>
		public static TResult Catch<TException, TResult>(Func<TResult> function, Action<TException> onHandle, TResult defaultValue = default(TResult))
			where TException : Exception
		{
			return Try.Of(function)
				.Handle<TException>(onHandle)
				.Get(defaultValue);
		}

		#endregion

		#region Of

		/// <summary>
		/// Creates a <see cref="ActionHandler"/> for the passed action.
		/// </summary>
		public static ActionHandler Of(Action action)
		{
			return new ActionHandler(action);
		}

		/// <summary>
		/// Creates a <see cref="FuncHandler{TResult}"/> for the passed function.
		/// </summary>
		public static FuncHandler<TResult> Of<TResult>(Func<TResult> function)
		{
			return new FuncHandler<TResult>(function);
		}

		/// <summary>
		/// Creates a <see cref="TaskHandler{TResult}"/> for the passed task.
		/// </summary>
		public static TaskHandler<TResult> Of<TResult>(Task<TResult> task)
		{
			return new TaskHandler<TResult>(task);
		}

		#endregion

		#region Nested

		/// <summary>
		/// Class that handles an exception.
		/// </summary>
		public abstract class Handler<THandler> : ExceptionHandler<THandler>
			where THandler : Handler<THandler>
		{
			#region NonPublic

			/// <summary>
			/// Runs in the finally block of Run, TryRun, Get and TryGet, so it fires on success, on
			/// a handled exception and on a rethrown one.
			/// </summary>
			protected Action actionFinally;

			/// <summary>
			/// Empty default constructor.
			/// </summary>
			protected Handler()
			{
			}

			#endregion

			#region Public

			/// <summary>
			/// Handler that is executed after the main function.
			/// </summary>
			public THandler Finally(Action action)
			{
				actionFinally = action;

				// The cast holds because THandler is constrained to the derived handler type,
				// which keeps chained calls on the concrete type.
				return (THandler)this;
			}

			#endregion
		}

		/// <summary>
		/// Runs an action whose exceptions are filtered by the handlers registered through the
		/// inherited ExceptionHandler base.
		/// </summary>
		public class ActionHandler : Handler<ActionHandler>
		{
			#region NonPublic

			private readonly Action action;

			internal ActionHandler(Action action)
			{
				this.action = action;
			}

			#endregion

			#region Public

			public void Run()
			{
				try
				{
					action();
				}
				catch (Exception exception)
				{
					// Exceptions that no registered handler accepts are thrown again. A handled
					// one is swallowed, and Run then returns normally.
					if (!CanHandle(exception))
					{
						throw exception;
					}
				}
				finally
				{
					actionFinally?.Invoke();
				}
			}

			/// <summary>
			/// Returns true only when the action completes. A handled exception gives false, and an
			/// unhandled one still propagates.
			/// </summary>
			public bool TryRun()
			{
				try
				{
					action();

					return true;
				}
				catch (Exception exception)
				{
					if (!CanHandle(exception))
					{
						throw exception;
					}
				}
				finally
				{
					actionFinally?.Invoke();
				}

				return false;
			}
			#endregion
		}

		/// <summary>
		/// Runs a function and substitutes a default value when a registered handler accepts the
		/// thrown exception.
		/// </summary>
		public class FuncHandler<TResult> : Handler<FuncHandler<TResult>>
		{
			#region NonPublic

			private readonly Func<TResult> function;

			internal FuncHandler(Func<TResult> function)
			{
				this.function = function;
			}

			#endregion

			#region Public

			public TResult Get(TResult defaultValue = default(TResult))
			{
				try
				{
					return function();
				}
				catch (Exception exception)
				{
					if (!CanHandle(exception))
					{
						throw exception;
					}

					return defaultValue;
				}
				finally
				{
					actionFinally?.Invoke();
				}
			}

			/// <summary>
			/// The out value is the function result on success and defaultValue on a handled
			/// exception. Any other exception propagates.
			/// </summary>
			public bool TryGet(out TResult result, TResult defaultValue = default(TResult))
			{
				try
				{
					result = function();

					return true;
				}
				catch (Exception exception)
				{
					if (!CanHandle(exception))
					{
						throw exception;
					}

					result = defaultValue;
				}
				finally
				{
					actionFinally?.Invoke();
				}

				return false;
			}

			#endregion
		}

		/// <summary>
		/// Wraps a task in a second task that is driven by a TaskCompletionSource, so handlers can
		/// replace a fault with a result.
		/// </summary>
		public class TaskHandler<TResult>
		{
			#region NonPublic

			private readonly TaskCompletionSource<TResult> taskCompletion;

			private readonly Task<TResult> source;

			private int started;

			// All members below observe the wrapping task, not the source task passed in. The
			// continuation on the source task is registered once, on first access.
			private Task<TResult> task
			{
				get
				{
					if (System.Threading.Interlocked.Exchange(ref started, 1) == 0)
						source.ContinueWith(HandleTask);

					return taskCompletion.Task;
				}
			}

			private readonly IList<ITaskExceptionHandler> exceptionHandler = new List<ITaskExceptionHandler>();

			internal TaskHandler(Task<TResult> task)
			{
				taskCompletion = new TaskCompletionSource<TResult>();
				// The continuation is registered when the wrapping task is first observed, so
				// Handle calls made before that are seen even if the source task has finished.
				this.source = task;
			}

			#endregion

			#region Public

			public TaskHandler<TResult> Handle<TException>()
				where TException : Exception
			{
				// A handler with no predicate accepts every TException and completes the task with
				// default(TResult).
				return Handle<TException>(null, ex => default(TResult));
			}

			public TaskHandler<TResult> Handle<TException>(Func<TException, TResult> resultFunction)
				where TException : Exception
			{
				return Handle(null, resultFunction);
			}

			public TaskHandler<TResult> Handle<TException>(Func<TException, bool> predicate, Func<TException, TResult> resultFunction)
				where TException : Exception
			{
				// Handlers are checked in the order they were added, and the first one that
				// accepts the exception wins.
				exceptionHandler.Add(new InternalHandler<TException>(predicate, resultFunction));

				return this;
			}
			/// <summary>
			/// Unwrap is applied to task.Exception, which is null unless the wrapping task is
			/// faulted.
			/// </summary>
			public Exception Exception => task.Exception.Unwrap();

			public bool IsCompleted => task.IsCompleted;

			public bool IsCanceled => task.IsCanceled;

			public bool IsFaulted => task.IsFaulted;

			public TaskStatus Status => task.Status;

			public TResult Result => task.Result;

			/// <summary>
			/// Rethrows the unwrapped inner exception instead of the AggregateException that
			/// Task.Wait throws.
			/// </summary>
			public void Wait()
			{
				try
				{
					task.Wait();
				}
				catch (AggregateException e)
				{
					throw e.Unwrap().Rethrow();
				}
			}

			public void Wait(System.Threading.CancellationToken cancellationToken)
			{
				try
				{
					task.Wait(cancellationToken);
				}
				catch (AggregateException e)
				{
					throw e.Unwrap().Rethrow();
				}
			}

			public bool Wait(TimeSpan timeout)
			{
				try
				{
					return task.Wait(timeout);
				}
				catch (AggregateException e)
				{
					throw e.Unwrap().Rethrow();
				}
			}

			public bool Wait(int millisecondsTimeout)
			{
				try
				{
					return task.Wait(millisecondsTimeout);
				}
				catch (AggregateException e)
				{
					throw e.Unwrap().Rethrow();
				}
			}

			public bool Wait(int millisecondsTimeout, System.Threading.CancellationToken cancellationToken)
			{
				try
				{
					return task.Wait(millisecondsTimeout, cancellationToken);
				}
				catch (AggregateException e)
				{
					throw e.Unwrap().Rethrow();
				}
			}

			#endregion

			#region Private

			/// <summary>
			/// Copies the outcome of the source task onto the completion source: fault,
			/// cancellation or result.
			/// </summary>
			private void HandleTask(Task<TResult> task)
			{
				if (task.IsFaulted)
				{
					TryHandleException(task.Exception.Unwrap());
				}
				else if (task.IsCanceled)
				{
					taskCompletion.TrySetCanceled();
				}
				else
				{
					taskCompletion.TrySetResult(task.Result);
				}
			}

			private bool TryHandleException(Exception exception)
			{
				foreach (var handler in exceptionHandler)
				{
					if (handler.CanHandle(exception))
					{
						handler.TrySetResult(taskCompletion, exception);

						return true;
					}
				}

				// When no handler accepts it, an aggregate fault is rebuilt from its inner
				// exceptions so the wrapper does not nest a second AggregateException.
				if (exception is AggregateException aggregateException)
				{
					taskCompletion.TrySetException(aggregateException.InnerExceptions);

				}
				else
				{
					taskCompletion.TrySetException(exception);
				}
				return false;
			}

			private interface ITaskExceptionHandler : IExceptionHandler
			{
				bool TrySetResult(TaskCompletionSource<TResult> taskCompletion, Exception exception);
			}

			private class InternalHandler<TException> : ITaskExceptionHandler
				where TException : Exception
			{
				private readonly Func<TException, bool> predicate;

				private readonly Func<TException, TResult> resultFunction;

				internal InternalHandler(Func<TException, bool> predicate, Func<TException, TResult> resultFunction)
				{
					this.predicate = predicate;
					this.resultFunction = resultFunction;
				}

				public bool CanHandle(Exception exception)
				{
					if (!(exception is TException))
						return false;

					if (predicate != null && !predicate((TException)exception))
						return false;

					return true;
				}

				/// <summary>
				/// If resultFunction throws, that exception faults the wrapping task in place of
				/// the original one.
				/// </summary>
				public bool TrySetResult(TaskCompletionSource<TResult> taskCompletion, Exception exception)
				{
					try
					{
						var result = resultFunction((TException)exception);

						return taskCompletion.TrySetResult(result);
					}
					catch (Exception ex)
					{
						taskCompletion.TrySetException(ex);

						return false;
					}
				}
			}

			#endregion
		}

		#endregion
	}
}
