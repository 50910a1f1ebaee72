using Newtonsoft.Json;
using pdftron.PDF;
using PDFPlusPlus.Resources;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace PDFPlusPlus.Helpers
{
    /// <summary>
    /// Represents a search result.
    /// </summary>
    public class SearchResult : INotifyPropertyChanged
    {
        #region Variables

        /// <summary>
        /// The result of the search.
        /// </summary>
        [JsonProperty]
        public string TermResult { get; set; }

        /// <summary>
        /// The group name attached to this searchresult.
        /// </summary>
        public string GroupName
        {
            // Each group value maps to a localized label, so the text follows the current UI
            // culture rather than the enum name.
            get
            {
                //Get the text value for the resultgroup enum
                switch (Group)
                {
                    case SearchResultGroups.Søgning:
                        return Resources.Resources.SearchGroupSearch;
                    case SearchResultGroups.Analysered:
                        return Resources.Resources.SearchGroupAnalysed;
                    case SearchResultGroups.Cpr:
                        return Resources.Resources.SearchGroupCpr;
                    case SearchResultGroups.Email:
                        return Resources.Resources.SearchGroupEmail;
                    case SearchResultGroups.Name:
                        return Resources.Resources.SearchGroupName;
                    case SearchResultGroups.Address:
                        return Resources.Resources.SearchGroupAddress;
                    case SearchResultGroups.Other:
                    // Other, and any value not listed above, falls back to the "other" label.
                    default:
                        return Resources.Resources.SearchGroupOther;
                }
            }
        }

        /// <summary>
        /// Optional text string for what the term is found inside. Example: something found inside this.
        /// </summary>
        [JsonProperty]
        public string AmbientString { get; set; }

        /// <summary>
        /// The PageNumber that the search result was appears on.
        /// </summary>
        [JsonProperty]
        public int Page { get; set; }

        /// <summary>
        /// The PDF position where the search result is located on the page that it is found on.
        /// </summary>
        [JsonProperty]
        public RectangleF Bounds { get; set; }

        /// <summary>
        /// The actual rectangle on the page based on it's normalized measurements.
        /// </summary>
        [JsonProperty]
        public pdftron.PDF.Rect BoundsRect { get; set; }

        /// <summary>
        /// The type of result.
        /// </summary>
        [JsonProperty]
        public SearchResultGroups Group { get; set; } = SearchResultGroups.Søgning;

        /// <summary>
        /// Overlay color for the area in the document.
        /// </summary>
        [JsonProperty]
        public Color OverlayColor { get; set; }

        /// <summary>
        /// an overlay string to show on the area in the document.
        /// </summary>
        [JsonProperty]
        public string OverlayString { get; set; }

        /// <summary>
        /// Overlay string color.
        /// </summary>
        [JsonProperty]
        public Color OverlayStringColor { get; set; }

        /// <summary>
        /// The font size to use for the overlay string.
        /// Auto fit is when null or zero.
        /// </summary>
        [JsonProperty]
        public int? OverlayFontSize { get; set; }

        /// <summary>
        /// Excludes this from the redaction process if true.
        /// </summary>
        [JsonProperty]
        public bool ExcludeFromRedaction { get; set; } = false;

        /// <summary>
        /// opposite of excludefromredaction.
        /// </summary>
        public bool IncludeInRedaction
        {
            get
            {
                return !ExcludeFromRedaction;
            }
            set
            {
                // ExcludeFromRedaction holds the inverse, so compare with !value. Notifications
                // fire only on a real change, and assigning ExcludeFromRedaction directly raises
                // none.
                if (ExcludeFromRedaction != !value)
                {
                    ExcludeFromRedaction = !value;
                    // Both names are raised so that bindings to either property refresh after a
                    // change made through this setter.
                    NotifyPropertyChanged(nameof(IncludeInRedaction)); //Notify this property.
                    NotifyPropertyChanged(nameof(ExcludeFromRedaction)); //Notify the other property.
                }
            }
        }

        /// <summary>
        /// Reference to the pdftron annotation that was generated for this term.
        /// </summary>
        public Annot Annot { get; set; }

        #endregion Variables

        #region Methods

        /// <summary>
        /// A WPF control showing this object without a template displays the term, which is empty
        /// when TermResult is null.
        /// </summary>
        public override string ToString() => TermResult;

        #endregion Methods

        #region events

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// When no name is passed, CallerMemberName fills in the calling member. OnPropertyChanged
        /// raises the same event but needs an explicit name.
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion events
    }
}
