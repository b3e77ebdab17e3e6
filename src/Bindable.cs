/*
 * Stores every property value in one dictionary keyed by the caller's member name, guarded by a
 * lock on that dictionary, and raises PropertyChanged after each Set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FFMetrics
{
    /// <summary>
    /// Base of the notifying classes: each property keeps its value under its own name.
    /// </summary>
    public abstract class Bindable : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected T Get<T>([CallerMemberName] string propertyName = null)
        {
            lock (Values)
            {
                // A name never set reads as default(T), so an unset bool is false and an unset
                // reference is null.
                return Values.TryGetValue(propertyName, out object value) ? (T)value : default(T);
            }
        }

        protected void Set<T>(T value, [CallerMemberName] string propertyName = null)
        {
            lock (Values)
            {
                Values[propertyName] = value;
            }
            // Raised after the lock is released, and on every Set, even one that stores a value
            // equal to the old one.
            OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
