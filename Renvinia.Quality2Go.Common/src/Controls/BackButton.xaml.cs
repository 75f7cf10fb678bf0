using System;
using System.CodeDom.Compiler;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Controls
{
    public class BackButton : Button
    {
        public BackButton()
        {
            this.InitializeComponent();

            this.Clicked += this.BackButton_Clicked;
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            await this.ScaleTo(0.9, 250).ConfigureAwait(true);
            await this.ScaleTo(1, 250).ConfigureAwait(true);
        }

        public static readonly BindableProperty HideOnNavigationBarProperty = BindableProperty.CreateAttached(
            "HideOnNavigationBar",
            typeof(bool),
            typeof(BackButton),
            false);

        public static bool GetHideOnNavigationBar(BindableObject view)
        {
            return (bool)view.GetValue(HideOnNavigationBarProperty);
        }

        public static void SetHideOnNavigationBar(BindableObject view, bool value)
        {
            view.SetValue(HideOnNavigationBarProperty, value);
        }

        [GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void InitializeComponent()
        {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(BackButton));
        }
    }
}
