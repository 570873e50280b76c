/*
 * Describes the JSON shape of a blocked-item list, where missing fields keep the non-null defaults
 * set here instead of becoming null.
 */
using System.Collections.Generic;

namespace calmeVan.Service.Models;

public class BlockedListResponse
{
    public string Version { get; set; } = "1.0";
    public string LastUpdated { get; set; } = string.Empty;
    public List<BlockedItemResponse> BlockedItems { get; set; } = new List<BlockedItemResponse>();
}

public class BlockedItemResponse
{
    public string Name { get; set; } = string.Empty;
    public string? Publisher { get; set; }
    public string? ProductName { get; set; }
    public string? Path { get; set; }
    /// <summary>
    /// If the JSON leaves out this field, it stays "*".
    /// </summary>
    public string FileVersion { get; set; } = "*";
}
