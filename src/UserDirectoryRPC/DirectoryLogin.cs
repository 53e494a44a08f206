/*
 * Package of the Login call, which Program deserializes and passes to User.Login.
 */
namespace UserDirectoryRPC
{
    public class DirectoryLogin
    {
        public string Credential { get; set; }
        public string Password { get; set; }
        public string ProductCode { get; set; }
        public string RequestIP { get; set; }
    }
}
