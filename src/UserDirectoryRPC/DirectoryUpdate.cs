/*
 * Package of Update; the tests show every name field overwritten, and SendEmail queuing "Login
 * Email Changed" to the new address.
 */
namespace UserDirectoryRPC
{
    public class DirectoryUpdate
    {
        public string ProductCode { get; set; }
        public string UserIdentifier { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool SendEmail { get; set; }
        public string RequestIP { get; set; }
    }
}
