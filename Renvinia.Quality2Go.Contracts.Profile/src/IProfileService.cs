/*
 * Defines the user's profile: favorites, organizational affiliations, search profile, user name
 * and tasks. Favorites, affiliations, search profile and user name each have a snapshot property
 * and a matching Connect stream, while tasks come only as a stream that can include completed
 * ones. Favorites and tasks stream as DynamicData change sets, keyed by the (type, id) pair and by
 * a string. The bulk favorite, affiliation and search-profile updates take a function that
 * receives the current state and returns the replacement collection.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Contracts.Documents;

namespace Renvinia.Quality2Go.Contracts.Profile
{
	public interface IProfileService
	{
		IReadOnlyCollection<(FavoriteType type, string id)> Favorites { get; }
		IOrganizationalAffiliations OrganizationalAffiliations { get; }
		IOrganizationalAffiliations SearchProfile { get; }
		string UserName { get; }

		IObservable<IChangeSet<(FavoriteType type, string id), (FavoriteType type, string id)>>
			ConnectFavorites(out IObservable<Unit> firstLoad);
		IObservable<bool> ConnectIsFavorite(FavoriteType type, string id);
		IObservable<IOrganizationalAffiliations> ConnectOrganizationalAffiliations();
		IObservable<IOrganizationalAffiliations> ConnectSearchProfile();
		IObservable<IChangeSet<ITask, string>> ConnectTasks(out IObservable<Unit> firstLoad, bool includeCompleted = false);
		IObservable<string> ConnectUserName();
		Task UpdateFavorite(FavoriteType type, string id, bool isFavorite);
		Task UpdateFavorites(Func<IReadOnlyCollection<(FavoriteType type, string id)>, IEnumerable<(FavoriteType type, string id)>> favoritesUpdater);
		Task UpdateOrganizationalAffiliations(Func<IOrganizationalAffiliations, IReadOnlyCollection<OrganizationRef>> organizationalAffiliationsUpdater);
		Task UpdateSearchProfile(Func<IOrganizationalAffiliations, IReadOnlyCollection<OrganizationRef>> organizationalAffiliationsUpdater);
	}
}
