using System;
using System.Threading;

namespace JallaBex.Support
{
	/// <summary>
	/// A manual-reset handle that carries the result of the operation it waits for.
	/// </summary>
	public class ResultWaitHandle : EventWaitHandle
	{
		private object result;

		public ResultWaitHandle()
			: base(false, EventResetMode.ManualReset)
		{
		}

		/// <summary>
		/// Raised when a wait for the result times out.
		/// </summary>
		public event Action WaitFailed;

		public bool Set(object result)
		{
			this.result = result;

			return Set();
		}

		protected object WaitForResultObject(int timeout)
		{
			if (!WaitOne(timeout))
			{
				WaitFailed?.Invoke();

				throw new TimeoutException(string.Format("No result within {0} ms", timeout));
			}

			return result;
		}
	}

	public class ResultWaitHandle<T> : ResultWaitHandle
	{
		public bool Set(T result)
		{
			return base.Set(result);
		}

		public T WaitForResult()
		{
			return WaitForResult(Timeout.Infinite);
		}

		/// <summary>
		/// Throws a TimeoutException when no result is set within the timeout. A handle set without
		/// a result gives the default value.
		/// </summary>
		public T WaitForResult(int timeout)
		{
			var value = WaitForResultObject(timeout);

			return value is T ? (T)value : default(T);
		}
	}
}
