/*
 * Gives one search term a summary view of the matching entries in a shared SearchResults
 * collection, where a match is any result whose TermResult equals Term ignoring case. Each
 * property re-filters the collection when read, so it reflects current contents rather than a
 * stored copy. The constructor subscribes to collection changes, so an added or removed result
 * raises a change for the count label. The inclusion setter writes through to every matching
 * result.
 */
using PDFPlusPlus.Helpers.Helpers.ExtensionMethods;
using PDFPlusPlus.Resources;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PDFPlusPlus.Helpers
{
    internal class FoundTerm : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared with the caller and never replaced after construction, so all FoundTerm instances
        /// built on the same collection see the same results.
        /// </summary>
        private SearchResults searchResults;
        public string Term { get; set; }

        /// <summary>
        /// How many times the term was found.
        /// </summary>
        public int Occurrences
        {
            get
            {
                return searchResults.GetOccurrencesOfTerm(Term, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Switches the flag to include or exclude everyinstance since the bools sent to the underlying search results sets the flag for everyinstance.
        /// </summary>
        public bool IncludeInRedaction
        {
            get
            {
                // True as soon as any one match is not excluded, so three matches with one
                // included read as true; no matches reads as false.
                foreach (SearchResult item in searchResults.Where(origItem => origItem.TermResult.Equals(Term, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!item.ExcludeFromRedaction)
                        return true;
                }

                return false;
            }
            set
            {
                // Each matching SearchResult flips its own flag and raises its own change events
                // only when its value actually differs.
                IEnumerable<SearchResult> res = searchResults.Where(origItem => origItem.TermResult.Equals(Term, StringComparison.OrdinalIgnoreCase));
                if (res != null)
                {
                    foreach (SearchResult item in res)
                    {
                        item.IncludeInRedaction = value;
                    }
                }

                // Raised even when no result matched, so a bound checkbox re-reads the getter,
                // which then returns false.
                NotifyPropertyChanged(nameof(IncludeInRedaction));
            }
        }

        public string TermAndOccurrences
        {
            get
            {
                // A term "invoice" with 3 matches yields "invoice (3)".
                return Term + " (" + Occurrences.ToString() + ")";
            }
        }
        /// <summary>
        /// The name of the group the search result found resides in.
        /// </summary>
        public string GroupName
        {
            get
            {
                // Takes the group of the first match only; with no match it falls back to the
                // search group's name.
                foreach (SearchResult item in searchResults.Where(origItem => origItem.TermResult.Equals(Term, StringComparison.OrdinalIgnoreCase)))
                {
                    return item.GroupName;
                }

                return Resources.Resources.SearchGroupSearch;
            }
        }

        public string TermOverlaytext
        {
            get
            {
                // Skips matches whose overlay is null or whitespace and returns the first real
                // one, else an empty string.
                foreach (SearchResult item in searchResults.Where(origItem => origItem.TermResult.Equals(Term, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!string.IsNullOrWhiteSpace(item.OverlayString))
                        return item.OverlayString;
                }

                return string.Empty;
            }
        }

        public FoundTerm(SearchResults resultsFromSearch)
        {
            searchResults = resultsFromSearch;
            searchResults.CollectionChanged += SearchResults_CollectionChanged;
        }

        ~FoundTerm()
        {
            try
            {
                // Wrapped in try/catch because an exception escaping a finalizer would end the
                // process.
                if (searchResults != null)
                    searchResults.CollectionChanged -= SearchResults_CollectionChanged;
            }
            catch (Exception) { }
        }

        private void SearchResults_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Replace, Move and Reset actions raise nothing here, and only the combined label is
            // notified, not Occurrences itself.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove)
            {
                //Update the number.
                NotifyPropertyChanged(nameof(TermAndOccurrences));
            }
        }

        #region events

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion events
    }
}
