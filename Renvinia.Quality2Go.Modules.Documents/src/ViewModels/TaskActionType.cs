/*
 * Enumerates the actions that can be taken on a task.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Contracts.Documents;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public enum TaskActionType
    {
        /// <summary>
        /// Zero value, so unassigned fields default to this.
        /// </summary>
        NotSet,
        Approve,
        Reject,
        Sign
    }
}
