/*
 * A search panel built in code: a term box with a search button docked to its right sits above a
 * list of hits. The button runs one search of the whole current document for the box's text and
 * binds the resulting collection to the list. Selecting a hit moves the viewer to that hit's page.
 * EnableSearch supplies the viewer and empties the list, and Close drops the viewer and empties
 * the list again.
 */
using pdftron.PDF;
using pdftron.PDF.Tools;
using PDFPlusPlus.Helpers;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PDFPlusPlus.Controls
{
    /// <summary>
    /// Searches the whole document for a term and lists the hits; choosing one shows its page.
    /// </summary>
    public class WholeDocumentSearchControl : UserControl
    {
        private readonly TextBox term = new TextBox();
        private readonly ListBox hits = new ListBox { DisplayMemberPath = nameof(SearchResult.AmbientString) };
        private PDFViewWPF viewer;

        public WholeDocumentSearchControl()
        {
            var search = new Button { Content = PDFPlusPlus.Resources.PdfViewer.ToolTipSearch };
            search.Click += (s, e) => Search();
            var bar = new DockPanel();
            DockPanel.SetDock(search, Dock.Right);
            bar.Children.Add(search);
            bar.Children.Add(term);
            var panel = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);
            panel.Children.Add(hits);
            Content = panel;
            // The pattern test skips a null selection, which happens when the list is emptied;
            // before EnableSearch the viewer is null, so nothing moves.
            hits.SelectionChanged += (s, e) => { if (hits.SelectedItem is SearchResult hit) viewer?.SetCurrentPage(hit.Page); };
        }

        public void EnableSearch(PDFViewWPF pdfViewer, ToolManager toolManager, SearchResults searchResults)
        {
            viewer = pdfViewer;
            hits.ItemsSource = null;
        }

        private void Search()
        {
            var found = new SearchResults();
            // With no viewer or no document the search is skipped, so an empty collection is bound
            // and the list clears.
            viewer?.GetDoc()?.Search(new List<SearchRequest> { new SearchRequest { Needle = term.Text } }, found);
            hits.ItemsSource = found;
        }

        public void Close()
        {
            viewer = null;
            hits.ItemsSource = null;
        }
    }

    /// <summary>
    /// The page thumbnails. Nothing gives it the viewer, so it shows none; Reactivate and Stop
    /// start and stop nothing.
    /// </summary>
    public class ThumbnailsControl : UserControl
    {
        public void Reactivate()
        {
        }

        public void Stop()
        {
        }
    }
}
