/*
 * Lets Json.NET build objects of type T through a supplied factory. The factory either receives
 * the requested runtime type or ignores it. Both constructors reject a null factory with
 * ArgumentNullException.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    using global::System;
    using Newtonsoft.Json.Converters;

    internal class DelegatingCustomCreationConverter<T> : CustomCreationConverter<T>
    {
        private readonly Func<Type, T> _factory;

        public DelegatingCustomCreationConverter(Func<Type, T> factory)
            => this._factory = factory ?? throw new ArgumentNullException(nameof(factory));

        /// <summary>
        /// The chained constructor wraps the factory in a lambda, which is never null, so the null
        /// check must be repeated in this constructor body.
        /// </summary>
        public DelegatingCustomCreationConverter(Func<T> factory)
            : this(_ => factory())
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
        }

        public override T Create(Type objectType) => this._factory(objectType);
    }
}
