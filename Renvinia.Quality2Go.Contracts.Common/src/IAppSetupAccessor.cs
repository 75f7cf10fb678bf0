namespace Renvinia.Quality2Go.Contracts.Common
{
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System;
    using System.Reactive.Disposables;
    using System.Threading.Tasks;

    /// <summary>
    /// Setup values load asynchronously; ConnectProperty joins the current value with later
    /// changes.
    /// </summary>
    public interface IAppSetupAccessor
    {
        Task<Uri> AdminBaseEndpoint { get; }

        Task<Uri> CollectionBaseEndpoint { get; }

        Task<Uri> DocumentBaseEndpoint { get; }

        Task<IReadOnlyCollection<string>> DocumentInformation { get; }

        Task<Uri> Domain { get; }

        Task<IReadOnlyCollection<string>> EnabledFilters { get; }

        Task<Uri> FavoriteBaseEndpoint { get; }

        Task<Uri> GraphicsBaseEndpoint { get; }

        Task<Uri> MyPageBaseEndpoint { get; }

        Task<int> NumberOfOrganizationalLevels { get; }

        Task<Uri> OrganizationBaseEndpoint { get; }

        Task<bool> SelectAllLevelsForSync { get; }

        Task<TimeSpan> SyncInterval { get; }

        Task<IReadOnlyList<TabNames>> Tabs { get; }

        Task<bool> UseApproval { get; }

        Task<bool> UseEmergency { get; }

        Task<bool> UsePrivateNotes { get; }

        Task<bool> UseReaderReceipt { get; }

        Task<IReadOnlyCollection<Version>> ValidVersions { get; }

        /// <summary>
        /// Emits property name and new value; ConnectProperty filters by name and casts the value
        /// to T.
        /// </summary>
        IObservable<KeyValuePair<string, object>> ConnectPropertyChanged();

        // ReSharper disable once RedundantNameQualifier
        IObservable<T> ConnectProperty<T>(string propertyName) => Observable.Concat(Observable.Create<T>(o =>
        {
            // Looks the property up by name on the runtime type; a missing property or null task
            // completes without a value, and a property not of type Task<T> throws
            // InvalidCastException.
            var task = (Task<T>) this.GetType()?.GetProperty(propertyName)?.GetValue(this);
            if (task == null)
            {
                o.OnCompleted();
                return System.Reactive.Disposables.Disposable.Empty;
            }

            // Concat subscribes to changes only after this task completes, so changes raised
            // meanwhile are not seen unless the source replays them.
            return task.ToObservable().Subscribe(o);
        }), this.ConnectPropertyChanged().Where(p => p.Key == propertyName).Select(p => (T) p.Value));
    }
}
