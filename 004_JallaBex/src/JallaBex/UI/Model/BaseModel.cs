using JallaBex.Support;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JallaBex.UI.Model
{

    /// <summary>
    /// Base implementation of reusable WPF Mvvm-model.
    /// Implements INotifyPropertyChanged interface so views would automatically update on changed data.
    /// When property changes, handlers will be called with event arguments for changed property.
    /// </summary>
    public abstract class BaseModel : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetValue<T>(ref T property, T newValue, [CallerMemberName] string propertyName = null)
        {
            // Equals uses the type's own equality, so a new instance that is equal by value raises
            // nothing.
            if (!Equals(property, newValue))
            {
                var oldValue = property;
                property = newValue;
                // Raised only after the field holds the new value, with the old value passed
                // along.
                PropertyChanged.Raise(this, oldValue, newValue, propertyName);
            }
        }

    }
}
