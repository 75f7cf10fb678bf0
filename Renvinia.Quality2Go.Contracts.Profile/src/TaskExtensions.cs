/*
 * Builds a task key from Type and DocumentId, such as ApproveDocument|42.
 */
using System;

namespace Renvinia.Quality2Go.Contracts.Profile
{
	public static class TaskExtensions
	{
		public static string CacheKey(this ITask model)
		=> $"{model.Type}|{model.DocumentId}";
	}
}
