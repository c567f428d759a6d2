namespace ZenroLix.UnifyCSVExtractionTool
{
    internal static class Strings
    {
        /// <summary>
        /// A node's text: {0} its name, {1} its extra text.
        /// </summary>
        public const string ExtraTextFormat = "{0} ({1})";
    }
}
