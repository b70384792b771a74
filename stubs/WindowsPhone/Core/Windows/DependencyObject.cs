// Stand-in for Silverlight's System.Windows.DependencyObject (property value store with change callbacks).
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Threading;

namespace System.Windows
{
    public abstract class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> localValues = new Dictionary<DependencyProperty, object>();
        private Dictionary<DependencyProperty, object> styleValues;
        private Dictionary<DependencyProperty, BindingExpression> bindings;

        // Raised after the effective value of any property changed (bindings on this object listen to it).
        internal event EventHandler<DependencyPropertyChangedEventArgs> ValueChanged;

        public Dispatcher Dispatcher
        {
            get { return Dispatcher.UI; }
        }

        public bool CheckAccess()
        {
            return Dispatcher.CheckAccess();
        }

        /// <summary>
        /// GetValue and SetValue make no thread check in this stub and run on any thread, unlike
        /// Silverlight, which throws UnauthorizedAccessException for such an access off the UI
        /// thread.
        /// </summary>
        public object GetValue(DependencyProperty dp)
        {
            object value;
            if (localValues.TryGetValue(dp, out value))
            {
                return value;
            }
            if (styleValues != null && styleValues.TryGetValue(dp, out value))
            {
                return value;
            }
            if (TryGetInheritedValue(dp, out value))
            {
                return value;
            }
            return dp.Metadata.DefaultValue;
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object value;
            // For a bound property this stub returns the stored value, unlike Silverlight, where
            // ReadLocalValue gives the BindingExpression.
            return localValues.TryGetValue(dp, out value) ? value : DependencyProperty.UnsetValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            BindingExpression expression = GetBindingExpression(dp);
            if (expression != null && !expression.IsUpdatingTarget && expression.ParentBinding.Mode != BindingMode.TwoWay)
            {
                RemoveBinding(dp);
            }
            Change(dp, () => localValues[dp] = value);
        }

        public void ClearValue(DependencyProperty dp)
        {
            RemoveBinding(dp);
            Change(dp, () => localValues.Remove(dp));
        }

        internal bool HasLocalValue(DependencyProperty dp)
        {
            return localValues.ContainsKey(dp);
        }

        internal void SetStyleValue(DependencyProperty dp, object value)
        {
            if (styleValues == null)
            {
                styleValues = new Dictionary<DependencyProperty, object>();
            }
            Change(dp, () => styleValues[dp] = value);
        }

        internal void ClearStyleValues()
        {
            if (styleValues == null)
            {
                return;
            }
            foreach (DependencyProperty dp in new List<DependencyProperty>(styleValues.Keys))
            {
                Change(dp, () => styleValues.Remove(dp));
            }
        }

        internal BindingExpression GetBindingExpression(DependencyProperty dp)
        {
            BindingExpression expression = null;
            if (bindings != null)
            {
                bindings.TryGetValue(dp, out expression);
            }
            return expression;
        }

        internal IEnumerable<BindingExpression> BindingExpressions
        {
            get
            {
                if (bindings == null)
                {
                    return new BindingExpression[0];
                }
                return new List<BindingExpression>(bindings.Values);
            }
        }

        internal BindingExpression SetBindingExpression(DependencyProperty dp, Binding binding)
        {
            RemoveBinding(dp);
            if (bindings == null)
            {
                bindings = new Dictionary<DependencyProperty, BindingExpression>();
            }
            BindingExpression expression = new BindingExpression(this, dp, binding);
            bindings[dp] = expression;
            expression.Attach();
            return expression;
        }

        private void RemoveBinding(DependencyProperty dp)
        {
            BindingExpression expression = GetBindingExpression(dp);
            if (expression != null)
            {
                bindings.Remove(dp);
                expression.Detach();
            }
        }

        // Runs store, then reports the change of the effective value (callback, ValueChanged, TwoWay write-back).
        internal void Change(DependencyProperty dp, Action store)
        {
            object oldValue = GetValue(dp);
            store();
            object newValue = GetValue(dp);
            if (!Equals(oldValue, newValue))
            {
                OnEffectiveValueChanged(dp, oldValue, newValue);
            }
        }

        internal void OnEffectiveValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            DependencyPropertyChangedEventArgs e = new DependencyPropertyChangedEventArgs(dp, oldValue, newValue);
            OnPropertyChanged(e);
            if (dp.Metadata.PropertyChangedCallback != null)
            {
                dp.Metadata.PropertyChangedCallback(this, e);
            }
            BindingExpression expression = GetBindingExpression(dp);
            if (expression != null)
            {
                expression.OnTargetChanged();
            }
            EventHandler<DependencyPropertyChangedEventArgs> handler = ValueChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        // For the stand-in's own classes: reacts to a property change before the metadata callback.
        internal virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        internal virtual bool TryGetInheritedValue(DependencyProperty dp, out object value)
        {
            value = null;
            return false;
        }
    }
}
