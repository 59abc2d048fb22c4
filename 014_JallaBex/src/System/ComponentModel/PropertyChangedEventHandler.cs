/*
 * Signature for handlers that receive the sender and typed property-change arguments.
 */
namespace System.ComponentModel
{
	public delegate void PropertyChangedEventHandler<T>(object sender, PropertyChangedEventArgs<T> e);
}
