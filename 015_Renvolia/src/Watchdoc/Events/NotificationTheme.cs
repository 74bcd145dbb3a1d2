namespace Renvolia.Watchdoc.Events
{
    /// <summary>
    /// Colours and logo for notification layouts. Every value is a plain string, so this class
    /// checks no colour or path format.
    /// </summary>
    public class NotificationTheme
    {

        /// <summary>Path to custom logo</summary>
        public string CustomLogoPath { get; set; }

        /// <summary>Main color used as background for headers</summary>
        public string PrimaryBackgroundColor { get; set; }

        /// <summary>Color used to draw text on headers. Should be high-contrast with <see cref="PrimaryBackgroundColor"/>, to ensure legibility</summary>
        public string PrimaryForegroundColor { get; set; }

        /// <summary>Color used as background for highlighted sections</summary>
        public string SecondaryBackgroundColor { get; set; }

        /// <summary>Color used to draw text on highlighted section. Should be high-contrast with <see cref="PrimaryBackgroundColor"/>, to ensure legibility</summary>
        public string SecondaryForegroundColor { get; set; }

    }

}
