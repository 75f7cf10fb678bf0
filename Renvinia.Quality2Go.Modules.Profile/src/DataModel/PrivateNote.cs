/*
 * Holds a private note for one document section: its text, a yyyy-MM-dd modified date and a
 * mutable sync flag. Equality compares all six properties, while the hash omits Synced, so
 * flipping the flag leaves a note's hash unchanged.
 */
using System;

namespace Renvinia.Quality2Go.Modules.Profile.DataModel
{
    public class PrivateNote : IEquatable<PrivateNote>
    {
        public PrivateNote(string documentid, string sectionid, string sectionname, string text, string modified, bool synced)
        {
            DocumentId = documentid;
            SectionId = sectionid;
            SectionName = sectionname;
            // Only an empty string becomes today's date; any other value, including null, is kept
            // as given.
            Modified = modified == "" ? DateTime.Today.ToString("yyyy-MM-dd") : modified;
            Text = text;
            Synced = synced;
        }

        public string DocumentId { get; }
        public string SectionId { get; }
        public string SectionName { get; }
        public string Modified { get; }
        public string Text { get; }
        public bool Synced { get; set; }

        public override bool Equals(object obj)
        {
            // Objects of another type become null here and compare false.
            return Equals(obj as PrivateNote);
        }

        public string GetModifiedDisplay()
        {
            // ParseExact throws if Modified is not in yyyy-MM-dd form; the parsed date is returned
            // day first.
            return DateTime.ParseExact(Modified, "yyyy-MM-dd", null).ToString("dd-MM-yyyy");
        }

        public bool Equals(PrivateNote other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return DocumentId == other.DocumentId && SectionId == other.SectionId && SectionName == other.SectionName && Modified == other.Modified && Text == other.Text && Synced == other.Synced;
        }

        public override int GetHashCode()
        {
            // Overflow in the multiply-by-31 chain wraps instead of throwing; null strings add 0.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (DocumentId?.GetHashCode() ?? 0);
                hash = hash * 31 + (SectionId?.GetHashCode() ?? 0);
                hash = hash * 31 + (SectionName?.GetHashCode() ?? 0);
                hash = hash * 31 + (Modified?.GetHashCode() ?? 0);
                hash = hash * 31 + (Text?.GetHashCode() ?? 0);
                return hash;
            }
        }
    }
}
