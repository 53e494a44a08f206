/*
 * One error on a response: Key gives its kind and Value its text. Program's enum converter writes
 * Key by name, so the JSON carries "EMAIL_NOT_AVAILABLE" rather than a number, which the batch
 * test checks.
 */
namespace UserDirectoryRPC
{
    public class DirectoryResponseError
    {
        public enum Type
        {
            Database, Product, User, Duplicate, Value,
            USER_ACCOUNT_NOT_FOUND, ACCOUNT_NOT_ACTIVATED, PRODUCT_NOT_FOUND, NO_LICENSE, EMAIL_EMPTY, EMAIL_NOT_AVAILABLE,
            USERNAME_NOT_AVAILABLE, UNABLE_TO_COMPLETE, ALREADY_ACTIVATED, MISSING_CURRENT_PASSWORD, CURRENT_PASSWORD_INCORRECT
        }

        public DirectoryResponseError(Type key, string value)
        {
            Key = key;
            Value = value;
        }

        public Type Key { get; set; }
        public string Value { get; set; }
    }
}
