/*
 * Holds one page of items plus the totals needed to page through the rest.
 */
namespace PelmeTro.Shared.DTOs;

public class PagedResultDto<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
}
