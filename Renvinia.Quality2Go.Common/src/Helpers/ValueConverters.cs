/*
 * Builds Xamarin.Forms IValueConverter instances from delegates, with ValueConverterArgs carrying
 * the value, parameter and culture to them. The nested ConverterBase checks that the needed
 * delegate exists and that the binding's target type accepts the converter's output or input type;
 * when either check fails it returns the stored default. The concrete converters then cast the
 * value and parameter, return the type's default if a cast fails, and otherwise call the delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// Immutable bundle passed to the parameterized delegates; equality compares all three members.
    /// </summary>
    public readonly struct ValueConverterArgs<T, TParam> : IEquatable<ValueConverterArgs<T, TParam>>
    {
        public ValueConverterArgs(T value, TParam parameter, CultureInfo culture)
        {
            Value = value;
            Parameter = parameter;
            Culture = culture;
        }

        public T Value { get; }

        public TParam Parameter { get; }

        public CultureInfo Culture { get; }

        public static bool operator ==(ValueConverterArgs<T, TParam> x, ValueConverterArgs<T, TParam> y)
        {
            // Static object.Equals compares null members without throwing; value-type members are
            // boxed for the comparison.
            return Equals(x.Value, y.Value) && Equals(x.Parameter, y.Parameter) && Equals(x.Culture, y.Culture);
        }

        public static bool operator !=(ValueConverterArgs<T, TParam> x, ValueConverterArgs<T, TParam> y)
        {
            return !Equals(x.Value, y.Value) || !Equals(x.Parameter, y.Parameter) || !Equals(x.Culture, y.Culture);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // XOR of the member hashes agrees with the equality operator, since equal members give
            // equal hashes. A null culture contributes 0.
            return EqualityComparer<T>.Default.GetHashCode(Value)
                ^ EqualityComparer<TParam>.Default.GetHashCode(Parameter)
                ^ (Culture?.GetHashCode() ?? 0);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is ValueConverterArgs<T, TParam> valueConverterArgs)
            {
                return Equals(valueConverterArgs);
            }

            return false;
        }

        /// <inheritdoc />
        public bool Equals(ValueConverterArgs<T, TParam> other)
        {
            // Delegates to the operator, so Equals and == cannot disagree.
            return this == other;
        }
    }

    public static class ValueConverters
    {
        /// <summary>
        /// Either delegate may be omitted; the missing direction then returns
        /// DefaultOutputTypeValue or DefaultInputTypeValue instead of calling anything.
        /// </summary>
        public static IValueConverter Create<TInput, TOutput>(Func<ValueConverterArgs<TInput>, TOutput> convertFunction = null, Func<ValueConverterArgs<TOutput>, TInput> convertBackFunction = null)
        {
            return new Converter<TInput, TOutput>(convertFunction, convertBackFunction);
        }

        public static IValueConverter Create<TInput, TOutput, TParam>(Func<ValueConverterArgs<TInput, TParam>, TOutput> convertFunction = null, Func<ValueConverterArgs<TOutput, TParam>, TInput> convertBackFunction = null)
        {
            return new Converter<TInput, TOutput, TParam>(convertFunction, convertBackFunction);
        }

        /// <summary>
        /// Its name matches the namespace-level ConverterBase it extends, which is why the base is
        /// written fully qualified.
        /// </summary>
        private abstract class ConverterBase : Renvinia.Quality2Go.Common.Helpers.ConverterBase, IValueConverter
        {
            protected ConverterBase(object defaultInputTypeValue, object defaultOutputTypeValue, Type inputType, Type outputType, bool isConvertFunctionAvailable, bool isConvertBackFunctionAvailable) 
                : base(defaultInputTypeValue, defaultOutputTypeValue, inputType, outputType, isConvertFunctionAvailable, isConvertBackFunctionAvailable)
            {
            }
            
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (!IsConvertFunctionAvailable)
                    return DefaultOutputTypeValue;

                // A null target type skips this check. Otherwise a target that cannot hold
                // TOutput, for example int when TOutput is string, gets the default instead of a
                // mismatched value.
                if (targetType != null && !targetType.IsAssignableFrom(OutputType))
                    return DefaultOutputTypeValue;

                return ConvertInternal(value, parameter, culture);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (!IsConvertBackFunctionAvailable)
                    return DefaultInputTypeValue;

                // The same guard in reverse: the binding source type must accept TInput.
                if (targetType != null && !targetType.IsAssignableFrom(InputType))
                    return DefaultInputTypeValue;

                return ConvertBackInternal(value, parameter, culture);
            }

            protected abstract object ConvertBackInternal(object value, object parameter, CultureInfo culture);

            protected abstract object ConvertInternal(object value, object parameter, CultureInfo culture);
        }

        private sealed class Converter<TInput, TOutput> : ConverterBase
        {
            private readonly Func<ValueConverterArgs<TOutput>, TInput> _convertBackFunction;
            private readonly Func<ValueConverterArgs<TInput>, TOutput> _convertFunction;

            internal Converter(Func<ValueConverterArgs<TInput>, TOutput> convertFunction, Func<ValueConverterArgs<TOutput>, TInput> convertBackFunction) 
                :base(default(TInput), default(TOutput), typeof(TInput), typeof(TOutput), convertFunction != null, convertBackFunction != null)
            {
                _convertFunction = convertFunction;
                _convertBackFunction = convertBackFunction;
            }

            protected override object ConvertBackInternal(object value, object parameter, CultureInfo culture)
            {
                // This converter takes no parameter, so any non-null binding parameter yields the
                // default and the delegate is not called.
                if (parameter != null)
                    return default(TInput);

                TOutput internalValue;
                try
                {
                    // Unboxing null into a value-type TOutput throws NullReferenceException, and a
                    // wrong type throws InvalidCastException; both map to default(TInput). Null
                    // passes the cast unchanged for a reference or nullable TOutput and reaches
                    // the delegate.
                    internalValue = (TOutput)value;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is NullReferenceException)
                {
                    return default(TInput);
                }

                return _convertBackFunction(new ValueConverterArgs<TOutput>(internalValue, culture));
            }

            protected override object ConvertInternal(object value, object parameter, CultureInfo culture)
            {
                if (parameter != null)
                    return default(TOutput);

                TInput internalValue;
                try
                {
                    // The same cast guard applies here, so a boxed long for an int TInput fails
                    // instead of being converted.
                    internalValue = (TInput)value;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is NullReferenceException)
                {
                    return default(TOutput);
                }

                return _convertFunction(new ValueConverterArgs<TInput>(internalValue, culture));
            }
        }

        /// <summary>
        /// Parameterized variant: the binding parameter is cast to TParam instead of having to be
        /// null.
        /// </summary>
        private sealed class Converter<TInput, TOutput, TParam> : ConverterBase
        {
            private readonly Func<ValueConverterArgs<TOutput, TParam>, TInput> _convertBackFunction;
            private readonly Func<ValueConverterArgs<TInput, TParam>, TOutput> _convertFunction;

            internal Converter(Func<ValueConverterArgs<TInput, TParam>, TOutput> convertFunction, Func<ValueConverterArgs<TOutput, TParam>, TInput> convertBackFunction)
                :base(default(TInput), default(TOutput), typeof(TInput), typeof(TOutput), convertFunction != null, convertBackFunction != null)
            {
                _convertFunction = convertFunction;
                _convertBackFunction = convertBackFunction;
            }

            protected override object ConvertBackInternal(object value, object parameter, CultureInfo culture)
            {
                TParam parameterInternal;
                try
                {
                    // The parameter is cast before the value. A null parameter with a value-type
                    // TParam fails here and returns default(TInput) without calling the delegate.
                    parameterInternal = (TParam)parameter;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is NullReferenceException)
                {
                    return default(TInput);
                }

                TOutput valueInternal;
                try
                {
                    valueInternal = (TOutput)value;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is NullReferenceException)
                {
                    return default(TInput);
                }

                return _convertBackFunction(new ValueConverterArgs<TOutput, TParam>(valueInternal, parameterInternal, culture));
            }

            protected override object ConvertInternal(object value, object parameter, CultureInfo culture)
            {
                TParam parameterInternal;
                
                try
                {
                    // The order matches ConvertBackInternal, so a parameter of the wrong type,
                    // such as a XAML string where TParam is int, yields default(TOutput).
                    parameterInternal = (TParam)parameter;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is NullReferenceException)
                {
                    return default(TOutput);
                }

                TInput valueInternal;
                try
                {
                    valueInternal = (TInput)value;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is NullReferenceException)
                {
                    return default(TOutput);
                }

                // Exceptions thrown by the delegate itself are not caught and propagate to the
                // caller.
                return _convertFunction(new ValueConverterArgs<TInput, TParam>(valueInternal, parameterInternal, culture));
            }
        }
    }
}
