using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using pdftron.PDF;
using PDFPlusPlus.Controls;
using PDFPlusPlus.Helpers;
using PDFPlusPlus.Controls.ViewModels;


namespace PDFPlusPlus.Controls
{
    /// <summary>
    /// Interaction logic for SideWindowControl.xaml
    /// </summary>
    public partial class SideWindowControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// These three references are filled by CreateSideWindow and cleared by Close; handlers
        /// that use them must not run in between.
        /// </summary>
        private pdftron.PDF.PDFViewWPF _current_viewer = null;
        private pdftron.PDF.Tools.ToolManager _toolManager = null;
        private pdftron.PDF.PDFDoc _current_doc = null; // for quicker access
        private WholeDocumentSearchControl _search_ctrl = null; // the search control in the search tab
        private SearchAndRedactControl _searchAndRedact_ctrl = null; // the search and redact control in the search tab

        private ThumbnailsControl _thumbnail_ctrl = null; // the thumbnail control in the thumbnail tab
        private bool _isredactionenabled;
        public bool IsRedactionsEnabled { get => _isredactionenabled; set => _isredactionenabled = value; }
        public SideWindowControl()
        {
            InitializeComponent();
            this.Loaded += SideWindowControl_Loaded;
            this.DataContext = this;
        }

        private void SideWindowControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Hooking the owning window's Closing event ties the release of document connections
            // to the window's lifetime rather than to this control's unloading.
            Window.GetWindow(this).Closing += ParentWindowControl_Closing;
        }

        private void ParentWindowControl_Closing(object sender, CancelEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Each child control is closed before the document references are dropped, so none still
        /// holds the viewer when it goes away.
        /// </summary>
        public void Close()
        {
            // remove connection with current doc
            if (this._searchAndRedact_ctrl != null)
            {
                this._searchAndRedact_ctrl.CloseConnectionsWithCurrentDocument();
                this._searchAndRedact_ctrl = null;
            }
            if (this._search_ctrl != null)
            {
                this._search_ctrl.Close();
                this._search_ctrl = null;
            }

            // Clearing the tree drops the TreeViewItems whose Tags hold Bookmark objects from the
            // closed document.
            if (this.bookmark_tree != null)
                this.bookmark_tree.Items.Clear();

            _current_doc = null;
            _current_viewer = null;
            _toolManager = null;
        }
        private void SideTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void bookmark_tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Clearing the tree raises this event with a null NewValue, which must not touch the
            // document.
            if (e.NewValue == null)
            {
                return;
            }

            // The document stays locked while the bookmark's action is read and run; an exception
            // between Lock and Unlock leaves it locked.
            _current_doc.Lock();

            // Every item in the tree is a TreeViewItem whose Tag holds a Bookmark, as built by
            // BuildBookmarkTree.
            TreeViewItem tvi = (TreeViewItem)e.NewValue;
            pdftron.PDF.Bookmark b = (pdftron.PDF.Bookmark)tvi.Tag;
            pdftron.PDF.Action bA = b.GetAction();
            if (bA.IsValid())
            {
                pdftron.PDF.ActionParameter ap = new pdftron.PDF.ActionParameter(bA);

                // Execute the action through the viewer so the viewer can handle this action type properly.
                pdftron.PDF.Tools.Utilities.ActionUtils.ExecuteAction(ap, _current_viewer);
            }
            _current_doc.Unlock();
        }

        public void CreateSideWindow(PDFViewWPF viewer, pdftron.PDF.Tools.ToolManager toolManager, SearchResults searchResults = null)
        {
            if (viewer == null)
            {
                return;
            }

            _current_viewer = viewer;
            _toolManager = toolManager;
            _current_doc = viewer.GetDoc();

            // Create a new search control
            if (_search_ctrl == null)
            {
                _search_ctrl = new WholeDocumentSearchControl();
                // Each tab grid holds a single child control, so the grid is emptied before the
                // new one is added.
                SearchDisplayGrid.Children.Clear();
                SearchDisplayGrid.Children.Add(_search_ctrl);
            }
            if (_search_ctrl != null)
            {
                // Reached on every call, so a reused control is pointed at the new viewer and
                // results.
                _search_ctrl.EnableSearch(_current_viewer, _toolManager, searchResults);
            }

            if (_searchAndRedact_ctrl == null)
            {
                _searchAndRedact_ctrl = new SearchAndRedactControl();
                SearchAndRedactDisplayGrid.Children.Clear();
                SearchAndRedactDisplayGrid.Children.Add(_searchAndRedact_ctrl);
            }
            if (_searchAndRedact_ctrl != null)
            {
                _searchAndRedact_ctrl.SetupConnectionsWithCurrentDocument(_current_viewer, searchResults);
            }

            // Create the new thumbnail control
            if (_thumbnail_ctrl == null)
            {
                _thumbnail_ctrl = new ThumbnailsControl();
                ThumbnailGrid.Children.Clear();
                ThumbnailGrid.Children.Add(_thumbnail_ctrl);
            }

            // Add outline items
            if (_current_doc != null && _current_doc.GetPageCount() > 0)
            {
                // Tree items are cleared at once, but the outline is rebuilt later on the
                // dispatcher, after this method has returned.
                bookmark_tree.Items.Clear();

                // The document must be locked before reading bookmarks.
                bookmark_tree.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    _current_doc.Lock();
                    // Once locked, loading bookmarks can begin.
                    pdftron.PDF.Bookmark root = _current_doc.GetFirstBookmark();
                    if (root.IsValid())
                    {
                        bookmark_tree.BeginInit();
                        BuildBookmarkTree(root, bookmark_tree.Items);
                        bookmark_tree.EndInit();
                        OutlineTabItem.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // A document with no outline hides the Outline tab instead of showing an
                        // empty tree. A selection left there from the previous document moves to
                        // the Search tab.
                        OutlineTabItem.Visibility = Visibility.Collapsed;
                        if (OutlineTabItem.IsSelected) SearchTabItem.IsSelected = true;
                    }

                    // Don't forget to unlock when done. Additionally, locking/unlocking 
                    // can be used to batch reads and writes - cutting overhead down but 
                    // at the cost of locking out the document to other threads that
                    // may need to read or write the document.
                    _current_doc.Unlock();
                }),null);
            }

            // The handlers are removed before they are added, so calling this method again for
            // another document does not make each selection run its handler repeatedly.
            SideTabControl.SelectionChanged -= SideTabControl_SelectionChanged;
            SideTabControl.SelectionChanged += SideTabControl_SelectionChanged;
            bookmark_tree.SelectedItemChanged -= bookmark_tree_SelectedItemChanged;
            bookmark_tree.SelectedItemChanged += bookmark_tree_SelectedItemChanged;
            if (this.IsRedactionsEnabled)
            {
                this.SearchAndRedactTabItem.IsSelected = true;
            }
            else
            {
                // Reads the visibility before the queued outline load has run, so it can still
                // reflect the previous document.
                if (this.OutlineTabItem.Visibility == Visibility.Visible )
                {
                    this.OutlineTabItem.IsSelected = true;
                }
                else
                {
                    this.SearchTabItem.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Walks siblings with GetNext and recurses into children, so the tree depth matches the
        /// outline nesting.
        /// </summary>
        private static void BuildBookmarkTree(pdftron.PDF.Bookmark item, System.Windows.Controls.ItemCollection nodes)
        {
            while (item.IsValid())
            {
                TreeViewItem bookmarkTreeItem = new TreeViewItem
                {
                    Header = item.GetTitle()
                };
                ToolTipService.SetToolTip(bookmarkTreeItem, bookmarkTreeItem.Header);
                nodes.Add(bookmarkTreeItem);
                // The Tag keeps the Bookmark so a selection can run its action later.
                bookmarkTreeItem.Tag = item;

                // Make top level (or open) nodes expanded when loading.
                if (item.IsOpen())
                {
                    bookmarkTreeItem.IsExpanded = true;
                }

                // Build nested bookmarks
                if (item.HasChildren())
                {
                    BuildBookmarkTree(item.GetFirstChild(), bookmarkTreeItem.Items);
                }

                item = item.GetNext();
            }
        }

        public void Activate()
        {
            // Throws if called before CreateSideWindow has created the thumbnail control.
            _thumbnail_ctrl.Reactivate();
        }

        public void Deactivate()
        {
            _thumbnail_ctrl.Stop();
        }
    }
}
