/*
 * Tag for a document type. The common display fields go to TagBase, and the type string is stored
 * as given without a null check.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Tags
{
    using System;
    using System.Collections.Generic;

    using Xamarin.Forms;

    public class DocumentTypeTag : TagBase
    {
        public DocumentTypeTag(string displayValue, int order, Color textColor, Color backgroundColor, IReadOnlyCollection<FontStyle> fontStyles, string type) : base(displayValue, order, textColor, backgroundColor, fontStyles) => Type = type;

        public string Type { get; }
    }
}
