// Stand-in for ReactiveUI.Wpf's DependencyObjectObservableForProperty (not served here): change notifications
// of WPF dependency properties for WhenAnyValue and Bind.
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;

namespace ReactiveUI
{
    /// <summary>
    /// Lets ReactiveUI observe a dependency property (for example <c>TextBox.Text</c>) of a WPF element,
    /// found through its static "<c>NameProperty</c>" field.
    /// </summary>
    public class DependencyObjectObservableForProperty : ICreatesObservableForProperty
    {
        /// <summary>Claims properties of dependency objects that have a dependency property field.</summary>
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
        {
            if (beforeChanged || !typeof(DependencyObject).IsAssignableFrom(type))
                return 0;

            return FindDependencyProperty(type, propertyName) != null ? 4 : 0;
        }

        /// <summary>Signals every change of the property's value on <paramref name="sender"/>.</summary>
        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(
            object sender,
            System.Linq.Expressions.Expression expression,
            string propertyName,
            bool beforeChanged = false,
            bool suppressWarnings = false)
        {
            var type = sender.GetType();
            var property = FindDependencyProperty(type, propertyName);
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, type);

            return Observable.Create<IObservedChange<object, object>>(observer =>
            {
                // ReactiveUI reads the new value itself; the change only says that the value changed.
                EventHandler handler = (_, _) => observer.OnNext(new ObservedChange<object, object>(sender, expression, null));
                descriptor.AddValueChanged(sender, handler);
                return Disposable.Create(() => descriptor.RemoveValueChanged(sender, handler));
            });
        }

        private static DependencyProperty FindDependencyProperty(Type type, string propertyName)
        {
            var field = type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return field?.GetValue(null) as DependencyProperty;
        }
    }
}
