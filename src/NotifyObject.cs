/*
 * Wraps a single value together with the name of the owning property and the owning object, and
 * raises changing, changed or not-changed events when Value is assigned. Owners pass their own
 * RaisePropertyChanged as the changed handler, so each wrapper reports on behalf of its owner
 * rather than itself.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;

namespace Cyvovo.Beldalio.KuntaGml.MmlWfs
{
    #region Helper classes to support NotifyPropertyChanged via lambdas
    public class NotifyObject<T> : INotifyPropertyChanged, INotifyPropertyChanging
    {
        public NotifyObject(T val, string PropertyName, object sender, 
            PropertyChangedEventHandler PropertyChanged = null, 
            PropertyChangingEventHandler PropertyChanging = null,
            PropertyNotChangedEventHandler PropertyNotChanged = null)
        {
            _val = val;
            _propertyName = PropertyName;
            _sender = sender;
            // Adding a null handler leaves an event unchanged, so the optional parameters can be
            // omitted.
            this.PropertyChanged += PropertyChanged;
            this.PropertyChanging += PropertyChanging;
            this.PropertyNotChanged += PropertyNotChanged;
        }

        public NotifyObject(T val, Expression<Func<T>> Property, object sender, 
            PropertyChangedEventHandler PropertyChanged = null, 
            PropertyChangingEventHandler PropertyChanging = null,
            PropertyNotChangedEventHandler PropertyNotChanged = null)
            : this(val, "", sender, PropertyChanged, PropertyChanging, PropertyNotChanged)
        {
            // The chained constructor first stores an empty name, then this replaces it with the
            // name read from the lambda; GetPropertyName throws if sender is null.
            _propertyName = Helpers.GetPropertyName(Property, sender);
        }

        private string _propertyName = "";
        private T _val;
        private object _sender;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;

        public T Value
        {
            get { return _val; }
            set
            {
                // Equality is checked only through IEquatable<T>. For string or bool an equal
                // value fires PropertyNotChanged and keeps the old value. A null current value, or
                // a type without IEquatable<T> such as Epsg, always counts as a change.
                if (_val != null && value is IEquatable<T> && _val is IEquatable<T> && (_val as IEquatable<T>).Equals(value))
                {
                    if (PropertyNotChanged != null) PropertyNotChanged(_sender, new PropertyChangedEventArgs(_propertyName));
                    return;
                }
                // Changing fires before the assignment and Changed after it, so listeners see the
                // old and the new value respectively.
                if (PropertyChanging != null) PropertyChanging(_sender, new PropertyChangingEventArgs(_propertyName));
                _val = value;
                if (PropertyChanged != null) PropertyChanged(_sender, new PropertyChangedEventArgs(_propertyName));
            }
        }

        public override string ToString()
        {
            return _val.ToString();
        }

        public delegate void PropertyNotChangedEventHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e);

        /// <summary>
        /// Since this call-back is mostly used internally to prevent UI-Binding to fire when not changed. This might not be needed to use.
        /// </summary>
        public event PropertyNotChangedEventHandler PropertyNotChanged;
    }
    #endregion
}
