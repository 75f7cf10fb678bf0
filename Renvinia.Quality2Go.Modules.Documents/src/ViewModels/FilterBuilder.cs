/*
 * Builds a search filter in two stages: an uncommitted set of facet choices that the user edits,
 * and a committed set whose combined term is the one published as Term. Each stage is a Container
 * that rebuilds its own Term whenever its favourites flag or any of its three facet lists changes.
 * The public facet lists and OnlyFavorites always point at the uncommitted container. Commit
 * promotes it and continues editing on a copy, Revert discards edits by copying the committed
 * state back, and Reset clears only the edits.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common.Search;
using ReactiveUI;
// ReSharper disable InconsistentlyNamedFields
// ReSharper disable MemberCanBePrivate.Global

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class FilterBuilder : ReactiveObject
    {
        /// <summary>
        /// Each helper follows a property path through Committed or Uncommitted, so it updates both
        /// when that container is swapped and when the container's own value changes.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IObservableCollection<FacetValue>> _documentTypes;
        private readonly ObservableAsPropertyHelper<bool> _onlyFavorites;
        private readonly ObservableAsPropertyHelper<IObservableCollection<FacetValue>> _publishedByOrganizations;
        private readonly ObservableAsPropertyHelper<Term> _term;
        private readonly ObservableAsPropertyHelper<Term> _uncommittedTerm;
        private readonly ObservableAsPropertyHelper<IObservableCollection<FacetValue>> _validForOrganizations;
        /// <summary>
        /// Commit keeps this instance and never edits it afterwards, because editing always moves
        /// on to a fresh clone.
        /// </summary>
        private Container _committed;
        private Container _uncommitted;

        public IObservableCollection<FacetValue> DocumentTypes => _documentTypes.Value;

        public bool OnlyFavorites
        {
            get => _onlyFavorites.Value;
            set => Uncommitted.OnlyFavorites = value;
        }

        public IObservableCollection<FacetValue> PublishedByOrganizations => _publishedByOrganizations.Value;

        public Term Term => _term.Value;

        public Term UncommittedTerm => _uncommittedTerm.Value;

        public IObservableCollection<FacetValue> ValidForOrganizations => _validForOrganizations.Value;

        private Container Committed
        {
            get => _committed;
            // Raising change notifications here is what lets the WhenAnyValue chains in the
            // constructor see a newly swapped container.
            set => this.RaiseAndSetIfChanged(ref _committed, value);
        }

        private Container Uncommitted
        {
            get => _uncommitted;
            set => this.RaiseAndSetIfChanged(ref _uncommitted, value);
        }

        public FilterBuilder()
        {
            _uncommitted = new Container();
            _committed = new Container();

            _term = this.WhenAnyValue(vm => vm.Committed.Term).ToProperty(this, nameof(Term));
            _uncommittedTerm = this.WhenAnyValue(vm => vm.Uncommitted.Term).ToProperty(this, nameof(UncommittedTerm));
            _onlyFavorites = this.WhenAnyValue(vm => vm.Uncommitted.OnlyFavorites).ToProperty(this, nameof(OnlyFavorites));
            // When Uncommitted is replaced, this emits the new container's list, so bindings
            // switch to a different collection instance rather than seeing items change.
            _documentTypes = this.WhenAnyValue(vm => vm.Uncommitted.DocumentTypes).ToProperty(this, nameof(DocumentTypes));
            _publishedByOrganizations = this.WhenAnyValue(vm => vm.Uncommitted.PublishedByOrganizations).ToProperty(this, nameof(PublishedByOrganizations));
            _validForOrganizations = this.WhenAnyValue(vm => vm.Uncommitted.ValidForOrganizations).ToProperty(this, nameof(ValidForOrganizations));
        }

        /// <summary>
        /// The order matters: the edited container becomes committed, and only then does editing
        /// move to a clone, so later edits cannot change the committed Term.
        /// </summary>
        public void Commit()
        {
            Committed = Uncommitted;
            Uncommitted = Committed.Clone();
        }

        /// <summary>
        /// Committed is left alone, so Term keeps the last committed filter until Commit is called
        /// again.
        /// </summary>
        public void Reset()
        {
            Uncommitted = new Container();
        }

        public void Revert()
        {
            Uncommitted = Committed.Clone();
        }

        private class Container : ReactiveObject
        {
            private bool _onlyFavorites;
            private Term _term;

            public bool OnlyFavorites
            {
                get => _onlyFavorites;
                set => this.RaiseAndSetIfChanged(ref _onlyFavorites, value);
            }

            public Term Term
            {
                get => _term;
                // The setter is private, so only UpdateTerm sets Term; a clone gets its Term by
                // rebuilding it from the values copied into it.
                private set => this.RaiseAndSetIfChanged(ref _term, value);
            }

            public IObservableCollection<FacetValue> DocumentTypes { get; } = new ObservableCollectionExtended<FacetValue>();

            public IObservableCollection<FacetValue> PublishedByOrganizations { get; } = new ObservableCollectionExtended<FacetValue>();

            public IObservableCollection<FacetValue> ValidForOrganizations { get; } = new ObservableCollectionExtended<FacetValue>();

            public Container()
            {
                // Term is left out of the triggers because UpdateTerm sets Term itself, and that
                // change would otherwise call UpdateTerm again.
                Changed.Where(e => e.PropertyName != nameof(Term) && e.PropertyName != nameof(UncommittedTerm)).ToUnit()
                    .Merge(DocumentTypes.ObserveCollectionChanges().ToUnit())
                    .Merge(PublishedByOrganizations.ObserveCollectionChanges().ToUnit())
                    .Merge(ValidForOrganizations.ObserveCollectionChanges().ToUnit())
                    .Subscribe(_ => UpdateTerm());
            }

            public Container Clone()
            {
                // The AddRange calls and the OnlyFavorites assignment each fire the subscriptions
                // set up in the constructor, so the clone's Term is rebuilt as the data is copied
                // in. An empty source leaves it null, the same as the original.
                var c = new Container();
                c.DocumentTypes.AddRange(DocumentTypes.ToArray());
                c.PublishedByOrganizations.AddRange(PublishedByOrganizations);
                c.ValidForOrganizations.AddRange(ValidForOrganizations);
                c.OnlyFavorites = OnlyFavorites;
                return c;
            }

            private void UpdateTerm()
            {
                // Each active part becomes one clause, and values within one facet are ORed. For
                // example, with OnlyFavorites true and document types A and B, the result is
                // And(Match(IsFavorite, true), Or(Match(DocumentType, A), Match(DocumentType,
                // B))).
                var terms = new[]
                {
                    OnlyFavorites
                        ? Term.Match(WellKnownFacetNames.IsFavorite, true)
                        : null,
                    DocumentTypes.Any()
                        ? Term.Or(DocumentTypes.Select(documentType => Term.Match(WellKnownFacetNames.DocumentType, documentType)))
                        : null,
                    PublishedByOrganizations.Any()
                        ? Term.Or(PublishedByOrganizations.Select(publishedBy => Term.Match(WellKnownFacetNames.PublishedByOrganization, publishedBy)))
                        : null,
                    ValidForOrganizations.Any()
                        ? Term.Or(ValidForOrganizations.Select(publishedBy => Term.Match(WellKnownFacetNames.ValidForOrganization, publishedBy)))
                        : null
                }.Where(t => t != null).ToArray();

                // When nothing is selected there are no clauses, so Term is null rather than an
                // empty And.
                Term = terms.Any() ? Term.And(terms) : null;
            }
        }
    }
}
