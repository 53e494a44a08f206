/*
 * Package of UpdateLicense; through Program's enum converter, EnumAction is read as its name,
 * Assign or Unassign.
 */
namespace UserDirectoryRPC
{
    public class DirectoryProductLicense
    {
        public enum LicenseAction { Assign, Unassign }

        public string ProductCode { get; set; }
        public string UserIdentifier { get; set; }
        public LicenseAction EnumAction { get; set; }
    }
}
