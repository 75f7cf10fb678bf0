/*
 * Mirrors a list that raises collection-changed events into a second list. CopyChangesTo
 * subscribes to the source's events and first injects a synthetic Reset, so the target starts out
 * matching the source. It then replays each event on the target as inserts, removals or index
 * assignments. Events pass through DoAsync one at a time and in order, optionally on a given
 * scheduler. After each event the two counts are compared, and any mismatch triggers a full
 * rebuild. Each step is reported through postChangeCallback and each failure through
 * exceptionCallback, and disposing the returned subscription stops the mirroring.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using DynamicData.Binding;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class NotifyCollectionChangedExtensions
    {
        public static IDisposable CopyChangesTo<TSource, TItem>(this TSource source, IList<TItem> target, Func<NotifyCollectionChangedAction, Task> postChangeCallback = null,
            Func<Exception, Task> exceptionCallback = null, IScheduler scheduler = null)
            where TSource : INotifyCollectionChanged, IList<TItem>
        {
            // Null callbacks become no-ops, so the awaits below need no null checks.
            postChangeCallback ??= _ => Task.CompletedTask;
            exceptionCallback ??= _ => Task.CompletedTask;

            return source.ObserveCollectionChanges()
                         .Select(e => e.EventArgs)
                         // Update collection using event as delta
                         .Prepend(new(NotifyCollectionChangedAction.Reset))
                         .DoAsync(ChangeTargetCollection, scheduler: scheduler)
                         .Subscribe();

            // Applies one event to the target, then rebuilds the target if the counts have drifted
            // apart. Any exception from the update or from a callback goes to exceptionCallback,
            // so one failing event does not end the subscription.
            async Task ChangeTargetCollection(NotifyCollectionChangedEventArgs change)
            {
                try
                {
                    switch (change.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                        {
                            var index = change.NewStartingIndex;
                            if (change.NewItems?.Count != null)
                            {
                                foreach (var item in change.NewItems)
                                {
                                    // An index past the end of the target means the lists have
                                    // diverged. For example, a NewStartingIndex of 5 with a target
                                    // of 3 items triggers a full rebuild from the source instead
                                    // of an insert.
                                    if (index > target.Count)
                                    {
                                        await ResetAsync();
                                        return;
                                    }
                                    target.Insert(index, (TItem)item);
                                    index++;
                                    await postChangeCallback(NotifyCollectionChangedAction.Add);
                                }
                            }
                            // This fires once more for the event as a whole after the per-item
                            // calls, so an Add of 2 items produces 3 Add callbacks.
                            await postChangeCallback(NotifyCollectionChangedAction.Add);
                            break;
                        }

                        case NotifyCollectionChangedAction.Move:
                        {
                            var oldCount = change.OldItems?.Count;

                            if (oldCount != null)
                            {
                                for (var i = 0; i < oldCount; i++)
                                {
                                    // Items are moved one at a time: remove at OldStartingIndex +
                                    // i, then insert NewItems[i] at NewStartingIndex. For example,
                                    // a one-item Move from 4 to 1 removes index 4 and then inserts
                                    // at 1.
                                    target.RemoveAt(i + change.OldStartingIndex);
                                    await postChangeCallback(NotifyCollectionChangedAction.Remove);
                                    target.Insert(change.NewStartingIndex, (TItem)change.NewItems[i]);
                                    await postChangeCallback(NotifyCollectionChangedAction.Add);
                                }
                            }
                            await postChangeCallback(NotifyCollectionChangedAction.Move);
                            break;
                        }

                        case NotifyCollectionChangedAction.Remove:
                        {
                            var oldCount = change.OldItems?.Count;

                            if (oldCount != null)
                            {
                                for (var i = 0; i < oldCount; i++)
                                {
                                    var oldStartingIndex = change.OldStartingIndex;
                                    // Each removed item is taken from the same OldStartingIndex,
                                    // because the list shifts down after every removal. An index
                                    // at or past the end is skipped, and the count check below
                                    // then rebuilds the target if needed.
                                    if (oldStartingIndex < target.Count)
                                    {
                                        target.RemoveAt(oldStartingIndex);
                                    }
                                    await postChangeCallback(NotifyCollectionChangedAction.Remove);
                                }
                            }
                            await postChangeCallback(NotifyCollectionChangedAction.Remove);
                            break;
                        }

                        case NotifyCollectionChangedAction.Replace:
                        {
                            var oldItems = change.NewItems;
                            var oldCount = change.NewItems?.Count;

                            if (oldCount != null)
                            {
                                for (var i = 0; i < oldCount; i++)
                                {
                                    // Only the event's new items are read. Item i overwrites
                                    // target[NewStartingIndex + i], so a Replace of 2 items at
                                    // index 3 writes positions 3 and 4.
                                    target[i + change.NewStartingIndex] = (TItem)oldItems[i];
                                    await postChangeCallback(NotifyCollectionChangedAction.Replace);
                                }
                            }
                            await postChangeCallback(NotifyCollectionChangedAction.Replace);
                            break;
                        }

                        case NotifyCollectionChangedAction.Reset:
                            await ResetAsync();
                            break;

                        default:
                            // An unknown action value throws here, and the throw is routed to
                            // exceptionCallback by the catch below.
                            throw new ArgumentOutOfRangeException();
                    }

                    // Make sure lists are identical
                    if (source.Count != target.Count)
                    {
                        await ResetAsync();
                    }
                }
                catch (Exception e)
                {
                    await exceptionCallback(e);
                }
            }

            // Rebuilds the target in place. It overwrites the shared prefix, appends the source's
            // extra items, trims the target's extra tail and ends with a single Reset callback.
            // For example, a source of 5 and a target of 3 gives 3 Replace and then 2 Add
            // callbacks; a source of 2 and a target of 4 gives 2 Replace and then 2 Remove
            // callbacks.
            async Task ResetAsync()
            {
                int i;
                for (i = 0; i < Math.Min(source.Count, target.Count); i++)
                {
                    target[i] = source[i];
                    await postChangeCallback(NotifyCollectionChangedAction.Replace);
                }
                while (i < source.Count)
                {
                    target.Insert(target.Count, source[i]);
                    await postChangeCallback(NotifyCollectionChangedAction.Add);
                    i++;
                }
                while (i < target.Count)
                {
                    // i is not advanced, because each removal shifts the next surplus item down to
                    // index i.
                    target.RemoveAt(i);
                    await postChangeCallback(NotifyCollectionChangedAction.Remove);
                }
                await postChangeCallback(NotifyCollectionChangedAction.Reset);
            }
        }
    }
}
