/*
 * Describes one page of a query run (its reason, query, offset and limit) and carries a channel
 * for reporting the total hit count. Copies made through With reuse the same channel, so a count
 * reported on any derived request reaches whoever listens on the original.
 */
using System.Reactive.Subjects;
using DynamicData.Kernel;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    public class QueryRequest
    {
        private readonly ISubject<int> _totalResultCount;

        public QueryRequest(QueryRequestReason reason, Query query, int offset = default, int limit = int.MaxValue, ISubject<int> totalResultCount = null)
        {
            Reason = reason;
            Query = query;
            Offset = offset;
            Limit = limit;
            // A ReplaySubject of size one keeps only the latest count, so a late subscriber still
            // receives the most recent total.
            _totalResultCount = totalResultCount ?? new ReplaySubject<int>(1);
        }

        public int Limit { get; }

        public int Offset { get; }

        public Query Query { get; }

        public QueryRequestReason Reason { get; }

        public QueryRequest ToInitialPageRequest()
        {
            // Widens the request to cover everything loaded so far and restarts from the top:
            // offset 40 with limit 20 becomes offset 0 with limit 60.
            return With(reason: QueryRequestReason.InitialPage, offset: 0, limit: Offset + Limit);
        }

        public void UpdateTotalResultCount(int totalResultCount)
        {
            _totalResultCount.OnNext(totalResultCount);
        }

        public QueryRequest With(Optional<QueryRequestReason> reason = default, Optional<Query> query = default, Optional<int> offset = default, Optional<int> limit = default)
        {
            // When nothing is overridden, the same instance is returned instead of a copy.
            if (!reason.HasValue && !query.HasValue && !offset.HasValue && !limit.HasValue)
            {
                return this;
            }

            // Any unset Optional keeps the current value, and the lambdas read it only when
            // needed; the shared count channel is passed along.
            return new QueryRequest(reason.ValueOr(() => Reason), query.ValueOr(() => Query), offset.ValueOr(() => Offset), limit.ValueOr(() => Limit), _totalResultCount);
        }

        public static implicit operator QueryRequest(Query query)
        {
            return new QueryRequest(QueryRequestReason.InitialPage, query);
        }
    }

}
