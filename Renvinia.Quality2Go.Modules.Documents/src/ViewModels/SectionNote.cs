/*
 * Holds one section's note: the constructor normalizes the text and snapshots it, the Text setter
 * notifies listeners, and reverting reassigns the snapshot through that setter.
 */
using System;
using System.Net;
using System.ComponentModel;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class SectionNote : INotifyPropertyChanged
    {
        private string _text;
        /// <summary>
        /// Snapshot of the normalized text taken in the constructor; only RevertToOriginialText
        /// reads it.
        /// </summary>
        private string _textOrig;


        public event PropertyChangedEventHandler PropertyChanged;
        public string DocumentId { get; }
        public string SectionId { get; }
        public string Title { get; }
        public string Modified { get; }
        public string Text {
            get {
                return _text;
            }
            set {
                _text = value;
                // No name is passed, so the empty default signals that all properties may have
                // changed, which also refreshes TextSummary, NoteExists and NotNoteExists.
                OnPropertyChanged();
            }
        }

        public string TextSummary
        {
            get
            {
                // Newlines become spaces for single-line display, e.g. "a\nb" gives "a b".
                return _text.Replace("\n", " ");
            }
        }

        public bool NoteExists
        {
            get
            {
                return Text != "";
            }
        }

        public bool NotNoteExists
        {
            get
            {
                return Text == "";
            }
        }

        public SectionNote Section { get {
                return this;
            } }

        public SectionNote(string documentid, string sectionid, string title, string text, string modified)
        {
            DocumentId = documentid;
            SectionId = sectionid;
            Title = WebUtility.HtmlDecode(title);
            // Null becomes "", so a missing note has NoteExists false; "a<br>b" is stored as
            // "a\nb".
            _text = (text ?? "").Replace("<br>", "\n");
            _textOrig = _text;
            Modified = modified;
        }

        protected void OnPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RevertToOriginialText()
        {
            Text = _textOrig;
        }
    }
}
