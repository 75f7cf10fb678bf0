/*
 * Streams the child INode change sets under a parent id, plus a separate out first-load signal.
 */
using System;
using System.Reactive;
using DynamicData;
using Renvinia.Quality2Go.Contracts.Common;

namespace Renvinia.Quality2Go.Contracts.Documents;

public interface ICategoryProvider
{
    IObservable<IChangeSet<INode>> ConnectChildren(string parentId, out IObservable<Unit> firstLoad);
}
