/*
 * One page of items plus the overall item count, the page number and the page size.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class PagedResult<T>
{
    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
}
