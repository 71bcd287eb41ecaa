namespace AlveNix.Core.Interfaces
{
    public interface ISemanticSearchService
    {
        /// <summary>
        /// True when vectors come from the trained embedding model. False means a deterministic
        /// placeholder — comparing vectors would sort nonsense, not similarity.
        /// </summary>
        bool UsesEmbeddings { get; }

        /// <summary>
        /// Returns a placeholder vector when UsesEmbeddings is false.
        /// </summary>
        Task<float[]> GenerateEmbeddingAsync(string text);

        /// <summary>
        /// Meaning-based matching: cached messages of the account are scored against the query
        /// and the best matches are returned.
        /// </summary>
        Task<List<Models.EmailMessage>> PerformSemanticSearchAsync(string query, string accountId, int limit = 10);
    }
}
