/*
 * Package of the Ping call, which Program passes to Ping.Pong.
 */
namespace UserDirectoryRPC
{
    public class DirectoryPing
    {
        public string ProductCode { get; set; }
    }
}
