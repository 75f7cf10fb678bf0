/*
 * Keeps a table of localized texts in memory. The table starts from a JSON file in the local
 * application data folder and is refreshed from a server whenever the sync coordinator signals
 * that a sync should start. StartAsync wires this together: it subscribes to environment switches,
 * which delete the file and empty the table, then loads the file, then subscribes to sync runs.
 * Each refresh replaces the immutable table as a whole and writes it back to disk, so GetString
 * always reads either the old table or the new one in full.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Common
{
    public class SyncingLocalizationSource : ILocalizationSource, IDisposable
    {
        /// <summary>
        /// Cache file path. Because it is static, every instance shares it, and it is deleted on an
        /// environment switch.
        /// </summary>
        private static readonly string _fileName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "localization.json");
        /// <summary>
        /// Language requested instead when the server reply for another language does not report
        /// success.
        /// </summary>
        private static readonly string _defaultLanguage = "da";

        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly ISyncCoordinator _syncCoordinator;
        private readonly IUrlProvider _urlProvider;
        private readonly IEnvironmentManager _environmentManager;
        private readonly ICultureInfoManager _cultureInfoManager;

        /// <summary>
        /// Owns the HttpClient and both subscriptions made in StartAsync, so Dispose releases all
        /// of them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        /// <summary>
        /// Null until LoadDictionaryFromDisc runs in StartAsync, so GetString depends on StartAsync
        /// having run. After that it is only ever replaced by a new immutable instance. Besides the
        /// texts it holds the bookkeeping keys "language" and "modified".
        /// </summary>
        private ImmutableDictionary<string, string> _dictionary;

        public CultureInfo CurrentCultureInfo => _cultureInfoManager.GetCurrentCultureInfo();

        public SyncingLocalizationSource([NotNull] ILogger logger, [NotNull] IUrlProvider urlProvider, [NotNull] IEnvironmentManager environmentManager, [NotNull] ICultureInfoManager cultureInfoManager, [NotNull] ISyncCoordinator syncCoordinator)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _environmentManager = environmentManager ?? throw new ArgumentNullException(nameof(environmentManager));
            _cultureInfoManager = cultureInfoManager ?? throw new ArgumentNullException(nameof(cultureInfoManager));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));

            _httpClient = new HttpClient().DisposeWith(_disposables);
        }

        /// <summary>
        /// Looks the key up in the current table and returns null for an unknown key.
        /// </summary>
        public string GetString(string key, CultureInfo cultureInfo)
        {
            return _dictionary.GetValueOrDefault(key);
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }

        public async Task StartAsync()
        {
            // Each environment switch runs HandleSwitchEnvironmentAsync, which must report
            // completion back to the switch object.
            _environmentManager
                .ConnectSwitchingEnvironment()
                .DoAsync(HandleSwitchEnvironmentAsync)
                .Subscribe()
                .DisposeWith(_disposables);

            // Fills _dictionary synchronously, so a table exists before any server sync finishes.
            LoadDictionaryFromDisc();

            // For each sync run, waits until the run says it should start, then refreshes in the
            // two-letter language of the current culture, e.g. "da".
            _syncCoordinator.ConnectPerformSync()
                .SelectAndSwitch(s => s.WhenShouldStart()).DoAsync(async progressReporter =>
                {
                    var language = CurrentCultureInfo.TwoLetterISOLanguageName;
                    await LoadDictionaryAsync(progressReporter, language).ConfigureAwait(false);
                }).Subscribe()
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Every failure path ends in a table rather than an exception. A missing, unreadable or
        /// empty file becomes "{}", and a parse error or a null result becomes an empty dictionary.
        /// </summary>
        private void LoadDictionaryFromDisc()
        {
            string raw = null;

            try
            {
                if (File.Exists(_fileName))
                {
                    raw = File.ReadAllText(_fileName);
                }
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Couldn't read localized dictionary from disc: " + e.Message);
            }

            if (string.IsNullOrEmpty(raw))
            {
                raw = "{}";
            }

            Dictionary<string, string> values = null;
            try
            {
                values = Json.Deserialize<Dictionary<string, string>>(raw);
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Couldn't parse localized dictionary from disc: " + e.Message);
            }

            _dictionary = (values ?? new Dictionary<string, string>()).ToImmutableDictionary();

            _logger.Information("{Count} language elements loaded", _dictionary.Count);
        }

        /// <summary>
        /// Tries the download up to six times. Failures while retries is 0 to 4 are swallowed and
        /// the loop repeats; the sixth failure is logged and reported to progressReporter. An
        /// unsuccessful reply for a non-default language falls back to a recursive call for
        /// _defaultLanguage. For _defaultLanguage itself, the thrown exception goes through the
        /// same retry path.
        /// </summary>
        private async Task LoadDictionaryAsync(ISyncProgressReporter progressReporter, string language)
        {
            // The reporter is disposed when this method returns, on both success and failure.
            using (progressReporter)
            {
                var retries = 0;

                while (true)
                {
                    try
                    {
                        // The stored modified stamp is sent only when the cached table is for the
                        // requested language; otherwise an empty value is sent.
                        var dictModified = "";
                        if (language == _dictionary.GetValueOrDefault("language", ""))
                            dictModified = _dictionary.GetValueOrDefault("modified", "");

                        var endpointUrl = await _urlProvider
                            .GetAsync(BaseEndpoint.Admin, "GetAppLanguageText", ("language", language), ("modified", dictModified))
                            .ConfigureAwait(false);

                        using (var responseMessage = await _httpClient.GetAsync(endpointUrl).ConfigureAwait(false))
                        {
                            // A non-success HTTP status throws and is handled by the retry catch.
                            responseMessage.EnsureSuccessStatusCode();
                            var jsonResponse = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var receivedDictionary = Json.Deserialize<Dictionary<string, string>>(jsonResponse);

                            // A reply without a "success" key throws KeyNotFoundException, which
                            // also leads to a retry.
                            if (receivedDictionary["success"] == "true")
                            {
                                receivedDictionary.Remove("success");
                                receivedDictionary.Add("language", language);
                                // Stamps the download day in dd-MM-yyyy form. The next sync sends
                                // this value as modified when the language matches.
                                receivedDictionary.Add("modified", DateTime.Now.ToString("dd-MM-yyyy"));

                                var data = new Dictionary<string, string>();

                                //Ret alle de ødelagte streng-variable
                                foreach (var element in receivedDictionary)
                                {
                                    // An empty value from the server keeps the previously cached
                                    // text for that key, or "" if there was none. Keys absent from
                                    // the reply are dropped. For example, old {a:"x"} and reply
                                    // {a:"", b:"y"} give {a:"x", b:"y"} plus language and
                                    // modified.
                                    if (string.IsNullOrEmpty(element.Value))
                                        data.Add(element.Key, _dictionary.GetValueOrDefault(element.Key, ""));
                                    else
                                        data.Add(element.Key, element.Value);
                                }

                                //Update _dictionary
                                _dictionary = data.ToImmutableDictionary();
                                // The file is written after the in-memory swap. A write failure is
                                // caught below and causes another download attempt.
                                var serialized = Json.Serialize(_dictionary);
                                File.WriteAllText(_fileName, serialized);

                                break;
                            }
                            else
                            {
                                if (language != _defaultLanguage)
                                {
                                    await LoadDictionaryAsync(progressReporter, _defaultLanguage).ConfigureAwait(false);
                                    break;
                                }
                                else
                                {
                                    throw new Exception("Unknown language (" + language + ")");
                                }
                            }
                        }
                    }
                    catch (Exception) when (retries < 5)
                    {
                        // ignore and retry - unless we have retried 5 times
                    }
                    catch (Exception e)
                    {
                        _logger.Warning(e, "Exception occurred loading localization strings from server: " + e.Message);

                        progressReporter.OnNext(ProgressInfo.Failure(FailureReason.Unknown, "Unable to load dictionary"));
                        break;
                    }

                    // Reached only after a swallowed failure; success and the fallback both leave
                    // through break.
                    retries++;
                }
            }
        }

        /// <summary>
        /// Deletes the cache file, retrying immediately on failure. The filter passes while the
        /// count before increment is below 10, so there are eleven attempts and the last exception
        /// propagates. File.Delete does not fail on a missing file.
        /// </summary>
        private void DeleteDictionaryFile()
        {
            var retries = 0;

            while (true)
            {
                try
                {
                    File.Delete(_fileName);
                    break;
                }
                catch (Exception) when (retries++ < 10)
                {
                }
            }
        }

        /// <summary>
        /// Deletes the file and empties the table. The finally block reports completion even when
        /// deletion throws, so completion is reported on both paths.
        /// </summary>
        private async Task HandleSwitchEnvironmentAsync(IEnvironmentSwitching environmentSwitching)
        {
            try
            {
                _logger.Information("Clearing localization dictionary file due to environment switch...");
                DeleteDictionaryFile();

                _dictionary = ImmutableDictionary<string, string>.Empty;
                _logger.Information("Cleared localization dictionary file due to environment switch.");
            }
            finally
            {
                environmentSwitching.ReportHandlerCompleted();
            }
        }
    }
}
