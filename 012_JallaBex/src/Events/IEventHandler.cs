using System;
using System.Collections.Generic;

namespace JallaBex.Events
{
	/// <summary>
	///     Defines a marker interface to determine all available event handlers.
	/// </summary>
	public interface IEventHandler
	{
		/// <summary>
		///     Initializes the event handler.
		/// </summary>
		/// <param name="subscriber">
		///     The subscriber.
		/// </param>
		/// <param name="handlerMethodName">
		///     The name of the handler method.
		/// </param>
		/// <param name="parameterTypes">
		///     The parameter types of the handler method.
		/// </param>
		void Initalize(object subscriber, string handlerMethodName, Type[] parameterTypes);

		/// <summary>
		///     Handles the event.
		/// </summary>
		/// <param name="sender">
		///     The sender.
		/// </param>
		/// <param name="e">
		///     The event arguments.
		/// </param>
		/// <param name="handlerMethod">
		///     The handler method.
		/// </param>
		/// <param name="exceptions">
		///     A list of exceptions throw from the handler methode.
		///     Can't be null.
		/// </param>
		void Handle(object sender, EventArgs e, Delegate handlerMethod, ICollection<Exception> exceptions);
	}
}
