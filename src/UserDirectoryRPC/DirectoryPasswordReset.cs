/*
 * Package of RequestPasswordReset; the tests pass either an email or a username as Credential.
 */
namespace UserDirectoryRPC
{
    public class DirectoryPasswordReset
    {
        public string Credential { get; set; }
        public string ProductCode { get; set; }
        public string RequestIP { get; set; }
    }
}
