/*
 * Shows a list of key/value pairs as a two-column grid of labels inside a panel that open and
 * close buttons animate in and out. Setting Information triggers PopulateGrid through a ReactiveUI
 * subscription made in the constructor. PopulateGrid reuses the grid's existing labels where it
 * can, and drops any left over from a longer earlier list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentInfoView
    {
        public static readonly BindableProperty IndexedInformationProperty = BindableProperty.Create(nameof(IndexedInformation), typeof(IReadOnlyCollection<IndexedKeyValuePair>), typeof(DocumentInfoView));

        public IReadOnlyCollection<IndexedKeyValuePair> IndexedInformation
        {
            get => (IReadOnlyCollection<IndexedKeyValuePair>)GetValue(IndexedInformationProperty);
            private set => SetValue(IndexedInformationProperty, value);
        }

        public static readonly BindableProperty InformationProperty = BindableProperty.Create(nameof(Information), typeof(IEnumerable<KeyValuePair<string, string>>), typeof(DocumentInfoView));

        public IEnumerable<KeyValuePair<string, string>> Information
        {
            get => (IEnumerable<KeyValuePair<string, string>>)GetValue(InformationProperty);
            set => SetValue(InformationProperty, value);
        }

        public DocumentInfoView()
        {
            InitializeComponent();

            // WhenAnyValue also emits the current value on subscribe, so the grid is filled once
            // at construction (empty while Information is null) and refilled on every later
            // change.
            this.WhenAnyValue(v => v.Information)
                .Subscribe(PopulateGrid);
        }

        private void CloseButtonTapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // The animations are not awaited: they run together for 250 ms, while the
            // InputTransparent flags change at once, so the fading panel stops taking touches
            // before it is gone.
            InfoView.FadeTo(0, 250);
            InfoView.ScaleTo(.9, 250);
            InfoView.InputTransparent = true;

            OpenButton.ScaleTo(1, 250);
            OpenButton.InputTransparent = false;
            CloseButton.ScaleTo(0, 250);
            CloseButton.InputTransparent = true;
        }

        private void OpenButtonTapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            InfoView.FadeTo(1, 250);
            InfoView.ScaleTo(1, 250, Easing.SpringOut);
            InfoView.InputTransparent = false;

            OpenButton.ScaleTo(0, 250);
            OpenButton.InputTransparent = true;
            CloseButton.ScaleTo(1, 250);
            CloseButton.InputTransparent = false;
        }

        private void PopulateGrid(IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            void AddRow(int row, string key, string value)
            {
                SetLabel(row, 0, key + ":", FontAttributes.Bold);
                SetLabel(row, 1, value, FontAttributes.None);
            }

            void SetLabel(int row, int column, string text, FontAttributes fontAttributes)
            {
                // Children are laid out row by row with two per row, so row 3, column 1 maps to
                // child 7.
                var index = row * 2 + column;
                Label view;
                if (index < DataView.Children.Count)
                {
                    // The cast assumes DataView holds only labels in this row-major order; a
                    // reused label keeps the row and column it was given when it was created.
                    view = (Label)DataView.Children[index];
                }
                else
                {
                    view = new Label();
                    DataView.Children.Add(view);
                    Grid.SetRow(view, row);
                    Grid.SetColumn(view, column);
                }
                view.Text = text;
                view.FontAttributes = fontAttributes;
            }

            var index = 0;
            foreach (var pair in keyValuePairs ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                AddRow(index, pair.Key, pair.Value);
                index++;
            }

            // Everything from the first unused row onward is removed. For example, 2 pairs with 6
            // children left removes children 4 and 5.
            while (index * 2 < DataView.Children.Count)
            {
                DataView.Children.RemoveAt(index * 2);
            }
        }

        public class IndexedKeyValuePair
        {
            public int Index { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
        }
    }
}
