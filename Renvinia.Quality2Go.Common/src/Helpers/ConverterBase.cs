using System;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// What a converter knows of its two types: their defaults and which directions it can convert.
    /// </summary>
    public abstract class ConverterBase
    {
        protected ConverterBase(object defaultInputTypeValue, object defaultOutputTypeValue, Type inputType, Type outputType,
            bool isConvertFunctionAvailable, bool isConvertBackFunctionAvailable)
        {
            DefaultInputTypeValue = defaultInputTypeValue;
            DefaultOutputTypeValue = defaultOutputTypeValue;
            InputType = inputType;
            OutputType = outputType;
            IsConvertFunctionAvailable = isConvertFunctionAvailable;
            IsConvertBackFunctionAvailable = isConvertBackFunctionAvailable;
        }

        public object DefaultInputTypeValue { get; }

        public object DefaultOutputTypeValue { get; }

        public Type InputType { get; }

        public Type OutputType { get; }

        public bool IsConvertFunctionAvailable { get; }

        public bool IsConvertBackFunctionAvailable { get; }
    }
}
