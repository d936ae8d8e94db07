/*
 * Query sent to the target. The server answers any message carrying a QueryType field with its
 * home-directory reply.
 */
namespace ixvaZo.LinkSync.Models;

public class ServerQueryRequest
{
    public ServerQueryType QueryType { get; set; }
}
