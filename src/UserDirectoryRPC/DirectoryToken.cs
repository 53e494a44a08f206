/*
 * Package of Activate and ConfirmPasswordReset; the tests fill Token from the user's LinkToken.
 */
namespace UserDirectoryRPC
{
    public class DirectoryToken
    {
        public string Token { get; set; }
        public string ProductCode { get; set; }
        public string RequestIP { get; set; }
    }
}
