/*
 * Reply to a file-exists query, sent back as length-prefixed JSON.
 */
namespace ixvaZo.LinkSync.Models;

public class FileExistsResponse
{
    public bool Exists { get; set; }
}
