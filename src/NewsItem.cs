using System;

namespace CylaRen
{
    /// <summary>
    /// Represents a launcher news item.
    /// </summary>
    /// <param name="Id">Unique identifier</param>
    /// <param name="Title">News title</param>
    /// <param name="Date">Display date as shown to the user</param>
    /// <param name="Excerpt">Short preview/summary of the news item</param>
    /// <param name="Type">Category/type label</param>
    /// <param name="Published">Published timestamp</param>
    internal sealed record NewsItem(
        int Id,
        string Title,
        string Date,
        string Excerpt = "",
        string Type = "",
        DateTime Published = default
    );
}
