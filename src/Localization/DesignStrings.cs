namespace C1.Win.SuperTooltip.Localization
{
    /// <summary>
    /// Texts shown to the user of the component.
    /// </summary>
    internal static class DesignStrings
    {
        /// <summary>
        /// Messages of the exceptions that the component throws.
        /// </summary>
        internal static class Errors
        {
            internal const string BadBlinkCount = "BlinkCount must be greater than zero.";
            internal const string BadBlinkRate = "BlinkRate must be zero or greater.";
        }
    }
}
