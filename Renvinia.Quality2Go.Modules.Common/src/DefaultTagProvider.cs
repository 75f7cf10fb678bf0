/*
 * Turns a mixed set of identifiers into display tags. Strings become document-type tags and
 * PublisherLevel values become publisher-level tags, each built from a template fetched from the
 * graphics provider; any other identifier yields null and is dropped. Tags are cached per
 * identifier in an immutable dictionary that is swapped atomically, so later requests for the same
 * identifier skip the provider call. The public method resolves all identifiers concurrently and
 * returns the survivors sorted by Order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Tags;
using Xamarin.Forms;
using FontStyle = Renvinia.Quality2Go.Contracts.Common.FontStyle;

namespace Renvinia.Quality2Go.Modules.Common
{
    public class DefaultTagProvider : ITagProvider
    {
        private readonly IGraphicsProvider _graphicsProvider;
        /// <summary>
        /// Keyed by the identifier object itself, so a string and a PublisherLevel never collide;
        /// replaced as a whole rather than mutated, which lets concurrent lookups read it without
        /// locking.
        /// </summary>
        private ImmutableDictionary<object, ITag> _tagCache = ImmutableDictionary<object, ITag>.Empty;

        public DefaultTagProvider(IGraphicsProvider graphicsProvider)
        {
            _graphicsProvider = graphicsProvider ?? throw new ArgumentNullException(nameof(graphicsProvider));
        }

        public async Task<IReadOnlyCollection<ITag>> CreateAsync(IEnumerable<object> tagIdentifiers)
        {
            // Every identifier starts its lookup at once; nulls from unsupported identifiers are
            // removed before sorting, so the result may be shorter than the input and ignores
            // input order.
            var tags = await Task.WhenAll(tagIdentifiers.Select(CreateAsync))
                .ConfigureAwait(false);

            return tags.Where(t => t != null)
                .OrderBy(t => t.Order)
                .ToImmutableList();
        }

        private Task<ITag> CreateAsync(object tagIdentifier)
        {
            switch (tagIdentifier)
            {
                case string documentType:
                    return CreateDocumentTypeTagAsync(documentType);
                case PublisherLevel publisherLevel:
                    return CreatePublisherLevelTagAsync(publisherLevel);
                default:
                    return Task.FromResult<ITag>(null);
            }
        }

        private async Task<ITag> CreateDocumentTypeTagAsync(string documentType)
        {
            // A cache hit returns the earlier tag without awaiting the provider.
            if (_tagCache.TryGetValue(documentType, out var tag))
                return tag;

            var template = await _graphicsProvider.GetTemplateAsync(documentType)
                .ConfigureAwait(false);

            // A blank abbreviation falls back to the document type string itself; missing colour
            // codes give black text on a white tag.
            var documentTypeTag = new DocumentTypeTag(
                GetText(template.Abbreviation, documentType),
                template.Order,
                GetColor(template.ColorCodeText, Color.Black),
                GetColor(template.ColorCodeTag, Color.White),
                template.AttributeText,
                documentType);

            // SetItem overwrites rather than throws, so two concurrent misses for one document
            // type both succeed and the later write stays cached.
            ImmutableInterlocked.Update(ref _tagCache, d => d.SetItem(documentType, documentTypeTag));

            return documentTypeTag;
        }

        private async Task<ITag> CreatePublisherLevelTagAsync(PublisherLevel publisherLevel)
        {
            if (_tagCache.TryGetValue(publisherLevel, out var tag))
                return tag;

            var template = await _graphicsProvider.GetPublisherLevelAsync(publisherLevel)
                .ConfigureAwait(false);

            // Publisher-level tags always get white text and no font styles; a blank abbreviation
            // falls back to the level's string form, and a missing tag colour becomes transparent.
            var publisherLevelTag = new PublisherLevelTag(
                GetText(template.Abbreviation, publisherLevel),
                template.Order,
                Color.White,
                GetColor(template.ColorCodeTag, Color.Transparent),
                Array.Empty<FontStyle>(),
                publisherLevel);

            ImmutableInterlocked.Update(ref _tagCache, d => d.SetItem(publisherLevel, publisherLevelTag));

            return publisherLevelTag;
        }

        private static Color GetColor(string colorCode, Color defaultValue)
        {
            // Null, empty or whitespace-only codes take the default; anything else is parsed by
            // Color.FromHex.
            return string.IsNullOrWhiteSpace(colorCode) == false ? Color.FromHex(colorCode) : defaultValue;
        }

        private static string GetText(string value, object defaultValue)
        {
            // The interpolation renders the fallback's string form, so a null fallback yields an
            // empty string.
            return string.IsNullOrWhiteSpace(value) == false ? value : $"{defaultValue}";
        }
    }
}
