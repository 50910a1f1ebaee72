namespace PDFPlusPlus.NotificationModels
{
    /// <summary>
    /// Model for popup with a title, description and one button
    /// </summary>
    internal class InfoNotification
    {
        /// <summary>
        /// Title for the popup, shown in bold text
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Description for the popup, shown below the title
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Text on the first button, displayed to the bottom right
        /// </summary>
        public string Button1 { get; set; }
    }
}
