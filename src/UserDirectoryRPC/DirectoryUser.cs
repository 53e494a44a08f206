/*
 * Package of Register, one object or a JSON array of them; the tests show TwoStepAuthentcation
 * leaving the account inactive and unlicensed until Activate.
 */
namespace UserDirectoryRPC
{
    public class DirectoryUser
    {
        public string ProductCode { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Password { get; set; }
        public bool TwoStepAuthentcation { get; set; }
        public string RequestIP { get; set; }
    }
}
