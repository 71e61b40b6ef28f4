/*
 * Immutable news card scraped from a page: summary text, image and article links, and a display
 * date.
 */
namespace RalroLio.Models;

public sealed class NewsItem
{
    public string Summary { get; init; } = string.Empty;
    public string ImageUrl { get; init; } = string.Empty;
    public string ArticleUrl { get; init; } = string.Empty;
    public string PublishedAt { get; init; } = string.Empty;
}
