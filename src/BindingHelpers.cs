using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Finds where a binding really ends and changes bindings that WPF has sealed.
    /// </summary>
    internal static class BindingHelpers
    {
        /// <summary>
        /// Follows the binding's path from source to the object and the property name that the
        /// path ends on: "Name" gives source and "Name", "Address.Street" gives source.Address and
        /// "Street". A step that can't be followed (a null value, an indexer, an attached
        /// property) gives source and the whole path, which names no property of it.
        /// </summary>
        public static object GetRealBindingSource(BindingExpression expression, object source, out string propertyName)
        {
            PropertyPath bindingPath = expression.ParentBinding.Path;
            string path = bindingPath != null && bindingPath.Path != null ? bindingPath.Path : string.Empty;
            string[] steps = path.Split('.');

            object realSource = source;
            for (int i = 0; i < steps.Length - 1; i++)
            {
                PropertyInfo property = realSource.GetType().GetProperty(steps[i]);
                realSource = property != null ? property.GetValue(realSource, null) : null;
                if (realSource == null)
                {
                    propertyName = path;
                    return source;
                }
            }

            propertyName = steps[steps.Length - 1];
            return realSource;
        }

        /// <summary>
        /// WPF seals a Binding once it is in use, so this copies the element's binding on property,
        /// applies change to the copy and sets the copy in its place.
        /// </summary>
        public static void ChangeBinding(FrameworkElement element, DependencyProperty property, Action<Binding> change)
        {
            Binding binding = BindingOperations.GetBinding(element, property);
            Binding copy = new Binding();

            // Only one of the three source kinds may be set on a Binding.
            if (binding.ElementName != null)
            {
                copy.ElementName = binding.ElementName;
            }
            else if (binding.RelativeSource != null)
            {
                copy.RelativeSource = binding.RelativeSource;
            }
            else if (binding.Source != null)
            {
                copy.Source = binding.Source;
            }

            copy.Path = binding.Path;
            copy.Mode = binding.Mode;
            copy.UpdateSourceTrigger = binding.UpdateSourceTrigger;
            copy.Converter = binding.Converter;
            copy.ConverterParameter = binding.ConverterParameter;
            copy.ConverterCulture = binding.ConverterCulture;
            copy.ValidatesOnDataErrors = binding.ValidatesOnDataErrors;
            copy.ValidatesOnExceptions = binding.ValidatesOnExceptions;
            copy.ValidatesOnNotifyDataErrors = binding.ValidatesOnNotifyDataErrors;
            copy.NotifyOnValidationError = binding.NotifyOnValidationError;
            foreach (ValidationRule rule in binding.ValidationRules)
            {
                copy.ValidationRules.Add(rule);
            }
            copy.FallbackValue = binding.FallbackValue;
            copy.TargetNullValue = binding.TargetNullValue;
            copy.StringFormat = binding.StringFormat;

            change(copy);
            element.SetBinding(property, copy);
        }
    }
}
