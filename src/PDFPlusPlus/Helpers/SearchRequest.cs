using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace PDFPlusPlus.Helpers
{
    /// <summary>
    /// Represents a search request.
    /// </summary>
    internal class SearchRequest : INotifyPropertyChanged
    {
        /// <summary>
        /// The regex used for cpr detection.
        /// </summary>
        public const string cprRegex = "\\b(((0[1-9]|[12][0-9]|30)\\s?(0[13-9]|1[012])|31\\s?(0[13578]|1[02])|(0[1-9]|1[0-9]|2[0-8])\\s?02)\\s?[0-9]{2}|29\\s?02\\s?((([2468][048]|[02468][48])|[13579][26])|([13579][26]|[02468][048]|0[0-9]|1[0-6])00))(\\s?-\\s*|\\s)?(\\d{4}|\\d{2}\\s?\\d{2})\\b";
        /// <summary>
        /// The regex used for email detection.
        /// </summary>
        public const string emailRegex = "\\b([\\w\\.\\-]+)@([\\w\\-]+)((\\.(\\w){2,})+)\\b";
        /// <summary>
        /// The regex used for name detection.
        /// </summary>
        public const string nameRegex = "\\b([A-Z][a-z]*)\\b([\\s-]([A-Z][a-z]*)\\b){1,3}";

        /// <summary>
        /// Contains the text to search for.
        /// </summary>
        public string Needle;

        /// <summary>
        /// If regex searching is used.
        /// </summary>
        public bool? RegExSearch;

        /// <summary>
        /// If wholeword searching is used.
        /// </summary>
        public bool? WholeWord;

        /// <summary>
        /// If case sensitive searching is used.
        /// </summary>
        public bool? CaseSensitive;

        /// <summary>
        /// Start page byte location.
        /// </summary>
        public int? StartPage;

        /// <summary>
        /// End page byte location.
        /// </summary>
        public int? EndPage;

        /// <summary>
        /// Sets the default group that eventual search result objects should be made in.
        /// If not sent, the default group is search.
        /// </summary>
        public SearchResultGroups? DefaultResultGroup;

        /// <summary>
        /// If set to true, the search results entered from this request will be excluded from redaction.
        /// </summary>
        public bool? ExcludeByDefault;

        /// <summary>
        /// The color the search results will use for the overlay.
        /// </summary>
        public Color? OverlayColor;

        /// <summary>
        /// a text to apply to the search result places in the document.
        /// Can be autofit by setting {fitsize} in overlay string.
        /// </summary>
        public string OverlayString;

        #region events

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// When no name is passed, CallerMemberName supplies the calling member. The fields above
        /// are plain fields and raise nothing by themselves.
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion events
    }
}
