using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PDFPlusPlus.Helpers
{
    public enum SearchResultGroups
    {
        Søgning,
        Analysered,
        Cpr,
        Email,
        Name,
        Address,
        Other
    }

    /// <summary>
    /// The search results of one document. Changes lock the collection, so workers may add to it.
    /// </summary>
    public class SearchResults : ObservableCollection<SearchResult>
    {
        public int NumberOfRedactionsMarked
        {
            get
            {
                lock (this)
                {
                    return this.Count(result => !result.ExcludeFromRedaction);
                }
            }
        }

        protected override void InsertItem(int index, SearchResult item)
        {
            lock (this) base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            lock (this) base.RemoveItem(index);
        }

        protected override void SetItem(int index, SearchResult item)
        {
            lock (this) base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            lock (this) base.ClearItems();
        }

        /// <summary>
        /// Adds the result, or, when a result of the same term has the same box on the same page,
        /// gives that one the new result's flags. The term is trimmed and its double spaces and
        /// "- " are closed up, as PDFRedactionPageCache.AddOrUpdateSearchResult does.
        /// </summary>
        public void AddOrUpdateSearchResult(SearchResult searchResult)
        {
            if (searchResult == null)
            {
                throw new ArgumentNullException(nameof(searchResult));
            }
            searchResult.TermResult = (searchResult.TermResult ?? "").Trim().Replace("  ", " ").Replace("- ", "-");
            lock (this)
            {
                List<SearchResult> same = this.Where(result => result.Page == searchResult.Page && result.TermResult == searchResult.TermResult
                    && result.BoundsRect != null && searchResult.BoundsRect != null && result.BoundsRect.IsEqual(searchResult.BoundsRect)).ToList();
                if (same.Count == 0)
                {
                    Add(searchResult);
                }
                foreach (SearchResult result in same)
                {
                    result.ExcludeFromRedaction = searchResult.ExcludeFromRedaction;
                    result.OverlayColor = searchResult.OverlayColor;
                    result.OverlayString = searchResult.OverlayString;
                    result.Group = searchResult.Group;
                }
            }
        }

        /// <summary>
        /// The terms found, each once whatever its case.
        /// </summary>
        public List<string> GetFoundTerms()
        {
            lock (this)
            {
                return this.Select(result => result.TermResult).Where(term => term != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
    }
}

namespace PDFPlusPlus.Helpers.Helpers.ExtensionMethods
{
    public static class SearchResultsExtensions
    {
        public static int GetOccurrencesOfTerm(this SearchResults searchResults, string term, StringComparison comparison)
        {
            lock (searchResults)
            {
                return searchResults.Count(result => string.Equals(result.TermResult, term, comparison));
            }
        }
    }
}
