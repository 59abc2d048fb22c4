/*
 * Extends the standard property-change event arguments with the old and new values of the
 * property, typed as T.
 */
namespace System.ComponentModel
{
	public class PropertyChangedEventArgs<T> : PropertyChangedEventArgs
	{
		#region Properties

		/// <summary>
		/// Both values are fixed by the constructor.
		/// </summary>
		public T OldValue { get; private set; }
		public T NewValue { get; private set; }

		#endregion

		#region Constructors

		public PropertyChangedEventArgs(string propertyName, T oldValue, T newValue) : base(propertyName)
		{
			this.OldValue = oldValue;
			this.NewValue = newValue;
		}

		#endregion
	}
}
