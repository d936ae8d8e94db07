/*
 * Per-folder totals for one machine: the folder path, its file count and its total size.
 */
namespace ixvaZo.LinkSync.Models;

public class FolderCatalog
{
    public string MachineCode { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public int TotalFiles { get; set; }
    public long TotalSize { get; set; }
}
