namespace TrackIt.Core.Search
{
    /// <summary>
    /// The terms of a search, handed from the search call to the one that runs it.
    /// </summary>
    public class SearchHandler
    {
        public SearchHandler(string searchTerms)
        {
            SearchTerms = searchTerms;
        }

        public string SearchTerms { get; private set; }
    }
}
