/*
 * Renders the tags of its binding context as a horizontal row of TagView children, reusing
 * existing children on each context change and hiding any left over rather than removing them.
 */
namespace Renvinia.Quality2Go.Modules.Common.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Renvinia.Quality2Go.Contracts.Common;
    using Xamarin.Forms;

    public class TagList : StackLayout
    {
        public TagList()
        {
            HeightRequest = 16;
            Orientation = StackOrientation.Horizontal;
            VerticalOptions = LayoutOptions.Start;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A direct tag sequence takes precedence over a node's Tags, and a null or unrelated
            // context yields no tags.
            var tags = (BindingContext as IEnumerable<ITag>) ?? (BindingContext as INode)?.Tags ?? Enumerable.Empty<ITag>();

            var index = 0;
            foreach (var tag in tags)
            {
                if (Children.Count <= index)
                {
                    Children.Add(CreateChild(tag));
                }
                else
                {
                    Children[index].BindingContext = tag;
                }

                Children[index].IsVisible = true;

                index += 1;
            }

            // Example: with three existing children and two tags, the first two are rebound and
            // shown, and the third is hidden.
            for (var i = index; i < Children.Count; i++)
            {
                Children[i].IsVisible = false;
            }

            // The whole row collapses when there are no tags.
            IsVisible = index > 0;
        }

        private static View CreateChild(ITag tag)
        {
            return new TagView
            {
                BindingContext = tag
            };
        }
    }
}
