/*
 * Restores organizational affiliations from a JSON file in local application data at start-up,
 * then rewrites that file whenever the profile service reports affiliations. StartAsync may run
 * once per instance. It loads the file and pushes its contents into the profile service only when
 * nobody is logged in, then subscribes to affiliation changes. Dispose ends that subscription,
 * which stops further writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Profile
{
	internal class OrganizationalAffiliationsPersister : IDisposable
	{
		private static readonly string _defaultFilePath =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"organizational-affiliation.json");

		private readonly string _filePath;
		private readonly ILogger _logger;
		private readonly ILoginService _loginService;
		private readonly IProfileService _profileService;
		private readonly CompositeDisposable _disposables = new CompositeDisposable();
		/// <summary>
		/// Set under a lock in StartAsync, so a second call, even a concurrent one, throws instead
		/// of subscribing twice.
		/// </summary>
		private bool _isInitialized;

		public OrganizationalAffiliationsPersister(
			ILogger logger,
			ILoginService loginService,
			IProfileService profileService,
			string filePath = null)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
			_profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));

			_filePath = filePath ?? _defaultFilePath;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			_disposables.Dispose();
		}

		public async Task StartAsync()
		{
			lock (this)
			{
				if (_isInitialized)
				{
					throw new InvalidOperationException(
						$"{nameof(OrganizationalAffiliationsPersister)} instance has already been started.");
				}

				_isInitialized = true;
			}

			var organizationRefs = await ReadFromDiskAsync().ConfigureAwait(false);
			// Saved affiliations are applied only when the list is non-empty and LoginStatus is
			// None. A missing or blank file yields null and leaves the service untouched.
			if (organizationRefs is not null && organizationRefs.Any() && _loginService.LoginStatus == LoginStatus.None)
			{
				_logger.Information("Read {OrganizationalAffiliationCount} from disk.", organizationRefs.Count);

				await _profileService.UpdateOrganizationalAffiliations(_ => organizationRefs).ConfigureAwait(false);
			}

			// The subscription starts only after the disk contents have been applied, and each
			// emitted affiliations value is handed to SaveToDiskAsync.
			_profileService.ConnectOrganizationalAffiliations().DoAsync(SaveToDiskAsync).Subscribe()
				.DisposeWith(_disposables);
		}

		private async Task<IReadOnlyCollection<OrganizationRef>?> ReadFromDiskAsync()
		{
			// Only a missing file is tolerated here; other read or parse errors propagate out of
			// StartAsync.
			try
			{
				using StreamReader sr = new StreamReader(_filePath);
				var json = await sr.ReadToEndAsync().ConfigureAwait(false);

				return string.IsNullOrWhiteSpace(json)
					? null
					: Json.Deserialize<OrganizationRef[]>(json, OrganizationRefJsonConverter.Instance);
			}
			catch (FileNotFoundException)
			{
				// Nothing to do, not an issue
				return null;
			}
		}

		private async Task SaveToDiskAsync(IOrganizationalAffiliations organizationalAffiliations)
		{
			// The file holds one flat array: the primary, if set, followed by the secondaries in
			// their order.
			var organizationRefs = EnumerateOrganizationRefs(organizationalAffiliations).ToArray();
			var json = Json.Serialize(organizationRefs, OrganizationRefJsonConverter.Instance);
			try
			{
				using StreamWriter sw = new StreamWriter(_filePath);
				// The writer replaces the file's previous contents, and I/O failures are logged
				// rather than rethrown.
				await sw.WriteAsync(json).ConfigureAwait(false);
			}
			catch (IOException ex)
			{
				_logger.Error(ex, "Failed to write organizational affiliations to disk.");
			}
		}

		private static IEnumerable<OrganizationRef> EnumerateOrganizationRefs(
			IOrganizationalAffiliations? organizationalAffiliations)
		{
			if (organizationalAffiliations is null)
			{
				// Null affiliations produce an empty sequence, so an empty array is saved.
				yield break;
			}

			if (organizationalAffiliations.Primary is { } primary)
			{
				yield return primary;
			}

			foreach (var organizationRef in organizationalAffiliations.Secondaries)
			{
				yield return organizationRef;
			}
		}
	}
}
