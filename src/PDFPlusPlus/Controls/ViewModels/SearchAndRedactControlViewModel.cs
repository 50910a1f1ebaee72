using pdftron.PDF;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PDFPlusPlus.Controls.ViewModels
{
    /// <summary>
    /// The search-and-redact panel: searches the viewer's document for the term with the panel's
    /// options, adds the hits to the shared search results and marks them in the document.
    /// </summary>
    public class SearchAndRedactControlViewModel : INotifyPropertyChanged, IDisposable
    {
        private PDFDoc doc;
        private CancellationTokenSource cancel;
        private int progress;
        private string summary;

        public event PropertyChangedEventHandler PropertyChanged;

        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string SearchTerm { get; set; }
        public bool WholeWord { get; set; }
        public bool CaseSensitive { get; set; }

        /// <summary>
        /// The text put over the hits when they are redacted.
        /// </summary>
        public string OverlayText { get; set; }

        public SearchResults Results { get; private set; } = new SearchResults();

        public int Progress
        {
            get => progress;
            private set { progress = value; Changed(nameof(Progress)); }
        }

        public string Summary
        {
            get => summary;
            private set { summary = value; Changed(nameof(Summary)); }
        }

        public void SetupConnectionsWithCurrentDocument(PDFViewWPF viewer, SearchResults searchResults)
        {
            Connect(viewer.GetDoc(), searchResults);
            // The search adds its hits on a worker thread, under the list's lock.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Results, Results);
        }

        internal void Connect(PDFDoc document, SearchResults searchResults)
        {
            doc = document;
            Results = searchResults ?? new SearchResults();
            Changed(nameof(Results));
        }

        /// <summary>
        /// Runs the search in the background; a search still running is cancelled first.
        /// </summary>
        public Task PerformSearch()
        {
            if (doc == null || string.IsNullOrWhiteSpace(SearchTerm))
            {
                return Task.CompletedTask;
            }
            cancel?.Cancel();
            cancel = new CancellationTokenSource();
            CancellationToken token = cancel.Token;
            var request = new SearchRequest { Needle = SearchTerm, WholeWord = WholeWord, CaseSensitive = CaseSensitive, OverlayString = OverlayText };
            int before = Results.Count;
            return Task.Run(() =>
            {
                doc.Search(new List<SearchRequest> { request }, Results, (s, e) => Progress = e.Percentage, token);
                doc.UpdateSearchResultsMarkings(Results, out _);
                Summary = token.IsCancellationRequested ? PdfViewer.SearchCancelled : string.Format(PdfViewer.SearchCompletedSummary, Results.Count - before);
            });
        }

        public void Dispose()
        {
            cancel?.Cancel();
            doc = null;
        }
    }
}
