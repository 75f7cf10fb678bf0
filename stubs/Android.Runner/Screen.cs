// Stand-in for an Android phone's display: the shown pages of the app as text lines, with the elements that commands can use numbered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Android.Host;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Android.Runner
{
    internal enum TargetKind
    {
        Tap,
        Input,
        Toggle
    }

    internal sealed class Target
    {
        public Target(TargetKind kind, VisualElement element, Action tap)
        {
            Kind = kind;
            Element = element;
            Tap = tap;
        }

        public int Number { get; set; }

        public string Text { get; set; }

        public TargetKind Kind { get; }

        public VisualElement Element { get; }

        public Action Tap { get; }
    }

    internal sealed class Screen
    {
        private readonly List<string> _lines = new List<string>();
        private readonly List<Target> _targets = new List<Target>();
        private string _bullet = "";

        /// <summary>True when an activity indicator runs or a web page loads on screen.</summary>
        public bool IsBusy { get; private set; }

        /// <summary>Reads the shown pages and the open dialog (UI thread).</summary>
        public static Screen Build()
        {
            var screen = new Screen();
            screen.Read();
            return screen;
        }

        public Target Find(string numberOrText, TargetKind? kind)
        {
            var targets = _targets.Where(t => kind == null || t.Kind == kind).ToList();
            if (int.TryParse(numberOrText, out var number))
                return targets.FirstOrDefault(t => t.Number == number);
            return targets.FirstOrDefault(t => string.Equals(t.Text, numberOrText, StringComparison.OrdinalIgnoreCase))
                ?? targets.FirstOrDefault(t => t.Text.Contains(numberOrText, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"3 some text" or "Placeholder some text" (the longest placeholder that starts the argument).</summary>
        public Target FindInput(string argument, out string text)
        {
            var parts = argument.Split(' ', 2);
            var inputs = _targets.Where(t => t.Kind == TargetKind.Input).ToList();
            var target = int.TryParse(parts[0], out var number)
                ? inputs.FirstOrDefault(t => t.Number == number)
                : inputs.Where(t => Placeholder(t.Element).Length > 0 && argument.StartsWith(Placeholder(t.Element), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(t => Placeholder(t.Element).Length).FirstOrDefault();
            text = target == null ? null : int.TryParse(parts[0], out _) ? (parts.Length > 1 ? parts[1] : "") : argument.Substring(Placeholder(target.Element).Length).Trim();
            return target;
        }

        public override string ToString() => string.Join(Environment.NewLine, _lines);

        private static string Placeholder(VisualElement element) => (element as InputView)?.Placeholder ?? (element as SearchBar)?.Placeholder ?? "";

        private void Read()
        {
            var pages = AndroidHost.ShownPages();
            if (pages.Count == 0)
            {
                _lines.Add("==== (no page) ====");
                return;
            }

            var modal = AndroidHost.Application.MainPage.Navigation.ModalStack.Count > 0;
            _lines.Add($"==== {pages[^1].GetType().Name}{(modal ? " (modal)" : "")} ====");
            foreach (var page in pages)
            {
                if (page is TabbedPage tabbedPage)
                    _lines.Add("Tabs: " + string.Join(" | ", tabbedPage.Children.Select(c => c == tabbedPage.CurrentPage ? "*" + c.Title + "*" : c.Title)));
                if (page is NavigationPage navigationPage && navigationPage.CurrentPage is { } current && NavigationPage.GetHasNavigationBar(current))
                {
                    var back = navigationPage.Navigation.NavigationStack.Count > 1 && NavigationPage.GetHasBackButton(current) ? "<- " : "";
                    if (NavigationPage.GetTitleView(current) is View titleView)
                    {
                        _lines.Add(back + "Bar:");
                        Walk(titleView, 1);
                    }
                    else
                    {
                        _lines.Add(back + "Title: " + current.Title);
                    }
                }

                foreach (var item in page.ToolbarItems)
                    Add(0, "Toolbar: " + item.Text, new Target(TargetKind.Tap, null, () => ((IMenuItemController)item).Activate()));
            }

            if (!pages.Any(p => p is NavigationPage) && !string.IsNullOrEmpty(pages[^1].Title))
                _lines.Add("Title: " + pages[^1].Title);
            _lines.Add("----");
            Walk(pages[^1], 0);

            if (AndroidHost.Dialog is { } dialog)
            {
                _lines.Add($"---- Dialog: {dialog.Title} ----");
                if (!string.IsNullOrEmpty(dialog.Message))
                    _lines.Add(dialog.Message);
                _lines.AddRange(dialog.Buttons.Select((b, i) => $"[{i + 1}] {b}"));
            }
        }

        private void Add(int indent, string text, Target target = null)
        {
            if (target != null)
            {
                target.Number = _targets.Count + 1;
                target.Text = text.Substring(text.IndexOf(": ", StringComparison.Ordinal) + 2);
                _targets.Add(target);
                text = $"[{target.Number}] {text}";
            }

            _lines.Add(new string(' ', indent * 2) + _bullet + text);
            _bullet = "";
        }

        /// <summary>
        /// Unlike a phone display, which draws only what fits in a scrolled view, this walk lists
        /// every laid-out element, including those scrolled out of sight; only invisibility, zero
        /// opacity, zero width or height, or a translation past the app's area hides one.
        /// </summary>
        private void Walk(Element element, int indent, bool textShown = false)
        {
            // A laid-out element of no height or width shows nothing: Android clips children to it.
            if (element is VisualElement visual && (!visual.IsVisible || visual.Opacity <= 0 || visual.Height == 0 || visual.Width == 0 || OffScreen(visual)))
                return;
            if (element is View view && view is not Button && Taps(view).Any())
            {
                Add(indent, view.GetType().Name + ": " + Describe(view), new Target(TargetKind.Tap, view, () =>
                {
                    foreach (var tap in Taps(view).ToList())
                        tap.SendTapped(view);
                }));
                indent++;
                textShown = true;
            }

            switch (element)
            {
                case Label label:
                    if (!textShown && LabelText(label) is { Length: > 0 } text)
                        Add(indent, text);
                    return;
                case Button button:
                    Add(indent, "Button: " + ButtonText(button) + Disabled(button), new Target(TargetKind.Tap, button, button.SendClicked));
                    return;
                case ImageButton imageButton:
                    Add(indent, "ImageButton: " + ImageName(imageButton.Source) + Disabled(imageButton), new Target(TargetKind.Tap, imageButton, ((IButtonController)imageButton).SendClicked));
                    return;
                case InputView or SearchBar:
                    var input = (VisualElement)element;
                    var value = (string)input.GetValue(input is SearchBar ? SearchBar.TextProperty : InputView.TextProperty);
                    var shown = input is Entry { IsPassword: true } ? new string('*', value?.Length ?? 0) : value;
                    Add(indent, $"{input.GetType().Name} \"{Placeholder(input)}\": {shown}{Disabled(input)}", new Target(TargetKind.Input, input, () => AndroidHost.Focus(input)));
                    return;
                case Picker picker:
                    Add(indent, $"Picker \"{picker.Title}\": {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "")}{Disabled(picker)}",
                        new Target(TargetKind.Tap, picker, () => AndroidHost.OpenPicker(picker)));
                    return;
                case Switch toggle:
                    Add(indent, "Switch: " + (toggle.IsToggled ? "on" : "off") + Disabled(toggle),
                        new Target(TargetKind.Toggle, toggle, () => ((IElementController)toggle).SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled)));
                    return;
                case CheckBox checkBox:
                    Add(indent, "CheckBox: " + (checkBox.IsChecked ? "[x]" : "[ ]") + Disabled(checkBox),
                        new Target(TargetKind.Toggle, checkBox, () => ((IElementController)checkBox).SetValueFromRenderer(CheckBox.IsCheckedProperty, !checkBox.IsChecked)));
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        Add(indent, "(busy)");
                        IsBusy = true;
                    }

                    return;
                case ProgressBar progressBar:
                    Add(indent, $"Progress: {progressBar.Progress:P0}");
                    return;
                case WebView webView:
                    Web(webView, indent);
                    return;
                case ListView listView:
                    List(listView, indent);
                    return;
                case ItemsView itemsView:
                    Items(itemsView, indent);
                    return;
            }

            foreach (var child in Children(element))
                Walk(child, indent, textShown);
        }

        private void List(ListView listView, int indent)
        {
            Extra(listView.HeaderElement, indent);
            var cells = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
            for (var i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var index = i;
                var text = cell switch
                {
                    TextCell textCell => string.Join(" | ", new[] { textCell.Text, textCell.Detail }.Where(t => !string.IsNullOrEmpty(t))),
                    ViewCell viewCell => Describe(viewCell.View),
                    _ => cell.BindingContext?.ToString()
                };
                var selected = listView.SelectedItem != null && Equals(listView.SelectedItem, cell.BindingContext) ? " (selected)" : "";
                Add(indent + 1, "item: " + text + selected, new Target(TargetKind.Tap, (cell as ViewCell)?.View ?? listView, () => listView.NotifyRowTapped(index, cell)));
            }

            Extra(listView.FooterElement, indent);
        }

        private void Items(ItemsView itemsView, int indent)
        {
            var structured = itemsView as StructuredItemsView;
            Extra(structured?.Header, indent);
            var views = AndroidHost.ItemViews(itemsView);
            if (views.Count == 0)
                Extra(itemsView.EmptyView, indent);
            var selectable = itemsView as SelectableItemsView;
            foreach (var (item, view) in views)
            {
                if (selectable != null && selectable.SelectionMode != SelectionMode.None)
                {
                    var selected = selectable.SelectionMode == SelectionMode.Single ? Equals(selectable.SelectedItem, item) : selectable.SelectedItems.Contains(item);
                    Add(indent + 1, "item: " + Describe(view) + (selected ? " (selected)" : ""), new Target(TargetKind.Tap, view, () => Select(selectable, item)));
                    continue;
                }

                _bullet = "- ";
                Walk(view, indent + 1);
                _bullet = "";
            }

            Extra(structured?.Footer, indent);
        }

        private static void Select(SelectableItemsView view, object item)
        {
            if (view.SelectionMode == SelectionMode.Single)
                view.SelectedItem = item;
            else if (!view.SelectedItems.Remove(item))
                view.SelectedItems.Add(item);
        }

        private void Extra(object extra, int indent)
        {
            if (extra is Element element)
                Walk(element, indent);
            else if (extra != null)
                Add(indent, extra.ToString());
        }

        private void Web(WebView webView, int indent)
        {
            var native = (Platform.GetRenderer(webView) as WebViewRenderer)?.Control;
            var url = native?.Url ?? (webView.Source as UrlWebViewSource)?.Url ?? (webView.Source as HtmlWebViewSource)?.BaseUrl;
            var html = native != null ? native.Html : (webView.Source as HtmlWebViewSource)?.Html;
            Add(indent, "Web: " + (url == "file:///android_asset/" ? "(page)" : url));
            if (native?.IsLoading == true)
            {
                Add(indent + 1, "(loading)");
                IsBusy = true;
            }

            var links = new List<(string Text, string Href)>();
            foreach (var line in HtmlText(html, links))
                Add(indent + 1, line);
            // Relative links resolve against the page's <base href> when it has one, as in a browser.
            var baseHref = Regex.Match(html ?? "", @"<base\b[^>]*?href\s*=\s*[""']([^""']*)", RegexOptions.IgnoreCase);
            var baseUri = new Uri(url ?? "about:blank");
            if (baseHref.Success && Uri.TryCreate(baseUri, WebUtility.HtmlDecode(baseHref.Groups[1].Value), out var pageBase))
                baseUri = pageBase;
            foreach (var (text, href) in links)
            {
                var target = Uri.TryCreate(baseUri, href, out var absolute) ? absolute.OriginalString : href;
                Add(indent + 1, $"link: {text} -> {href}", native == null ? null : new Target(TargetKind.Tap, webView, () => native.ClickLink(target)));
            }
        }

        /// <summary>The text of an html page, one line a block; links are collected (text, href) and kept as their text.</summary>
        private static List<string> HtmlText(string html, List<(string Text, string Href)> links)
        {
            if (string.IsNullOrEmpty(html))
                return new List<string>();
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            // A browser would run scripts, but here script, style and head blocks and comments are
            // cut out first, so text a script would write never appears; links are found only in a
            // tags with a quoted href.
            html = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>|<!--.*?-->", "", options);
            html = Regex.Replace(html, @"<a\b[^>]*?href\s*=\s*(?:""([^""]*)""|'([^']*)')[^>]*>(.*?)</a\s*>", m =>
            {
                var text = Clean(Regex.Replace(m.Groups[3].Value, "<[^>]+>", " "));
                links.Add((text, WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)));
                return text;
            }, options);
            html = Regex.Replace(html, @"<li\b[^>]*>", "\n• ", options);
            html = Regex.Replace(html, @"<(br|/?p|/?div|/?h[1-6]|/?tr|/?table|/?ul|/?ol|/li)\b[^>]*>", "\n", options);
            // Any tag not turned into a line break above becomes a space, so inline layout such as
            // spans or table cells in one row ends up on one line, joined by single spaces once
            // Clean runs.
            html = Regex.Replace(html, "<[^>]+>", " ");
            return html.Split('\n').Select(Clean).Where(l => l.Length > 0).ToList();
        }

        private static string Clean(string text) => Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim();

        /// <summary>Logical children, a grid's by row and column.</summary>
        private static IEnumerable<Element> Children(Element element)
        {
            var children = ((IElementController)element).LogicalChildren.ToList();
            return element is Grid ? children.OrderBy(c => Grid.GetRow((BindableObject)c)).ThenBy(c => Grid.GetColumn((BindableObject)c)) : children;
        }

        private static IEnumerable<TapGestureRecognizer> Taps(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>();

        /// <summary>The visible texts inside a view, else its image's name, else its type.</summary>
        private static string Describe(View view)
        {
            var texts = new List<string>();
            void Collect(Element element)
            {
                if (element is VisualElement { IsVisible: false } or ItemsView)
                    return;
                var text = element switch
                {
                    Label label => LabelText(label),
                    Button button => ButtonText(button),
                    Entry entry => entry.IsPassword ? null : entry.Text,
                    _ => null
                };
                if (!string.IsNullOrWhiteSpace(text))
                    texts.Add(text.Trim());
                foreach (var child in Children(element))
                    Collect(child);
            }

            Collect(view);
            if (texts.Count > 0)
                return string.Join(" | ", texts);
            var image = view as Image ?? Children(view).OfType<Image>().FirstOrDefault();
            return image != null ? "image " + ImageName(image.Source) : view.GetType().Name;
        }

        private static string LabelText(Label label)
        {
            var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
            return Transform(text, label.TextTransform, false);
        }

        /// <summary>As the native button shows it: the theme's all-caps unless the renderer turned it off or TextTransform says otherwise.</summary>
        private static string ButtonText(Button button)
        {
            var allCaps = (Platform.GetRenderer(button) as ButtonRenderer)?.Control?.AllCaps ?? true;
            return Transform(button.Text, button.TextTransform, allCaps);
        }

        private static string Transform(string text, TextTransform transform, bool allCapsByDefault) => transform switch
        {
            TextTransform.Uppercase => text?.ToUpperInvariant(),
            TextTransform.Lowercase => text?.ToLowerInvariant(),
            TextTransform.Default when allCapsByDefault => text?.ToUpperInvariant(),
            _ => text
        };

        private static string ImageName(ImageSource source) => source switch
        {
            FileImageSource file => file.File,
            UriImageSource uri => uri.Uri?.ToString(),
            FontImageSource font => font.Glyph,
            null => "(none)",
            _ => source.GetType().Name
        };

        /// <summary>Moved out of the app's area by its translation (a panel waiting off the page).</summary>
        private static bool OffScreen(VisualElement element) =>
            Math.Abs(element.TranslationX) >= AndroidHost.ContentBounds.Width || Math.Abs(element.TranslationY) >= AndroidHost.ContentBounds.Height;

        private static string Disabled(VisualElement element) => element.IsEnabled ? "" : " (disabled)";
    }
}
