/*
 * Turns a tap anywhere on the view into a bindable command call plus a Clicked event. The
 * constructor attaches a tap recognizer to this view. On each tap, the handler reads Command and
 * CommandParameter, runs the command if it permits that parameter, and then raises Clicked.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    public class NodeViewBase : ContentView
    {
        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(NodeViewBase));

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(NodeViewBase));

        public NodeViewBase()
        {
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();

            tapGestureRecognizer.Tapped += TapGestureRecognizer_Tapped;

            GestureRecognizers.Add(tapGestureRecognizer);
        }

        public event EventHandler Clicked;

        public ICommand Command
        {
            get
            {
                return (ICommand)GetValue(CommandProperty);
            }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        public object CommandParameter
        {
            get
            {
                return GetValue(CommandParameterProperty);
            }
            set
            {
                SetValue(CommandParameterProperty, value);
            }
        }

        /// <summary>
        /// Subclasses can override this to react to taps. A null argument is replaced with
        /// EventArgs.Empty, so handlers never receive null args.
        /// </summary>
        protected virtual void OnClicked(EventArgs args = null)
        {
            Clicked?.Invoke(this, args ?? EventArgs.Empty);
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            ICommand command = Command;

            // When Command is unset or refuses the parameter, Execute is skipped, but Clicked
            // still fires below.
            if (command != null && command.CanExecute(CommandParameter))
            {
                command.Execute(CommandParameter);
            }

            OnClicked();
        }
    }
}
