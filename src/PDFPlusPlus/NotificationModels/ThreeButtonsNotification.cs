namespace PDFPlusPlus.NotificationModels
{
    /// <summary>
    /// Model for popups with a title, description, and three separate buttons
    /// </summary>
    internal class ThreeButtonsNotification : TwoButtonsNotification
    {
        /// <summary>
        /// Text on the third button, displayed to the bottom left
        /// </summary>
        public string Button3 { get; set; }
    }
}
