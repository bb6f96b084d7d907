namespace Selravo.Connect.IETF.Http.Config;

internal sealed class PaginationConfig
{
    public string Type { get; set; } = "None";   // None | PageBased | CursorBased | OffsetBased
    public int PageSize { get; set; } = 1000;
    public string PageSizeParam { get; set; } = "limit";
    public string OffsetParam { get; set; } = "offset";
    public string PageParam { get; set; } = "page";
    /// <summary>
    /// Caps the pages fetched per poll so a pagination loop always ends.
    /// </summary>
    public int MaxPages { get; set; } = 100;
    /// <summary>
    /// Ignored by PageBased and CursorBased paging.
    /// </summary>
    public int FirstPage { get; set; } = 0;      // OffsetBased only: offset of the very first page

    // CursorBased: JSONPath into the response body to find the next-page cursor
    public string? NextCursorPath { get; set; }
    // CursorBased: query param name to send the cursor as
    public string? NextCursorParam { get; set; }
}
