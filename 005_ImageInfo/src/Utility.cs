namespace ImageInfo
{
    public static class Utility
    {
        /// <summary>
        /// True when the text is neither null nor empty.
        /// </summary>
        public static bool IsFilled(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }
    }
}
