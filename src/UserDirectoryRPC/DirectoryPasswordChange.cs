/*
 * Package of ChangePassword; the tests show an empty CurrentPassword gives
 * MISSING_CURRENT_PASSWORD and a wrong one CURRENT_PASSWORD_INCORRECT.
 */
namespace UserDirectoryRPC
{
    public class DirectoryPasswordChange
    {
        public string ProductCode { get; set; }
        public string UserIdentifier { get; set; }
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public bool SendEmail { get; set; }
        public string RequestIP { get; set; }
    }
}
