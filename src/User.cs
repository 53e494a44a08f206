/*
 * Implements the user-account side of a directory service. Static entry points take a request
 * package and a DirectoryResponse, check the request against stored users and products, and record
 * errors or success on the response. Each entry point calls its private worker only once HasErrors
 * reports nothing, so the worker can rely on the user and product already being loaded. Each
 * worker changes this user's fields, saves the row, writes metadata and a UserAction, and may
 * build an email, all inside one transaction. If any step throws, the worker rolls back and
 * returns false. Flags are stored as 'Y'/'N' chars, and every single-user lookup filters on
 * Archived = 'N'.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EncryptionHelper;
using isys.Common.Data;
using isys.Common.Data.DataAttributes;

using ISYSLogging;

using UserDirectoryRPC;

namespace Business
{
    /// <summary>
    /// Each property carries a DataMapping to a column of the User table. Id is the unique key:
    /// Save returns it, and the lookups match on it.
    /// </summary>
    [TableMapping("User")]
    public class User : CRUDable
    {
        public User() { }

        /// <summary>
        /// Starts a new account as not activated, not awaiting a password reset and not archived.
        /// It gets a fresh GUID string as the Identifier that successful responses hand back to
        /// callers. Password and LinkToken stay null until CreateAccount fills them.
        /// </summary>
        public User(string firstName, string lastName, string email, string username)
        {
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            Username = username;
            Identifier = Guid.NewGuid().ToString();
            Activated = 'N';
            AwaitingPasswordReset = 'N';
            Archived = 'N';
        }

        #region Properties

        [DataMapping("Id", false)]
        [TableUniqueKey]
        public int Id { get; set; }

        [DataMapping("Username", true)]
        public string Username { get; set; }

        [DataMapping("Email", true)]
        public string Email { get; set; }

        [DataMapping("Password", true)]
        public string Password { get; set; }

        [DataMapping("FirstName", true)]
        public string FirstName { get; set; }

        [DataMapping("LastName", true)]
        public string LastName { get; set; }

        [DataMapping("Identifier", true)]
        public string Identifier { get; set; }

        /// <summary>
        /// Holds the GUID used for either the activation link or the password-reset link.
        /// GetFromActivationLink and GetFromPasswordResetLink tell the two apart by the Activated
        /// and AwaitingPasswordReset flags. Activation and reset both clear it to null.
        /// </summary>
        [DataMapping("LinkToken", true)]
        public string LinkToken { get; set; }

        /// <summary>
        /// Stored as 'Y' or 'N'. IsActivated treats any value other than 'Y' as not activated.
        /// </summary>
        [DataMapping("Activated", true)]
        public char Activated { get; set; }

        [DataMapping("AwaitingPasswordReset", true)]
        public char AwaitingPasswordReset { get; set; }

        [DataMapping("Archived", true)]
        public char Archived { get; set; }

        #endregion


        /// <summary>
        /// Joins the names with one space, so a null LastName yields the first name followed by a
        /// trailing space.
        /// </summary>
        public string FullName { get { return FirstName + " " + LastName; } }

        public bool IsActivated { get { return Activated.Equals('Y'); } }

        public bool IsAwaitingPasswordReset { get { return AwaitingPasswordReset.Equals('Y'); } }


        /// <summary>
        /// Authenticates by email or username plus password, then checks the product and the
        /// licence. The attempt is recorded as a UserAction only when the account and product
        /// checks passed.
        /// </summary>
        public static void Login(DirectoryLogin package, DirectoryResponse response)
        {
            //check email/username
            User user = User.Load(package.Credential, package.Password);
            // Product stays null unless the account exists and is activated. Each path that leaves
            // it null adds an error, so the guarded block below never sees a null product.
            Product product = null;
            // Load returns null both for an unknown credential and for a wrong password, so both
            // cases produce the same USER_ACCOUNT_NOT_FOUND error.
            if (user == null)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.USER_ACCOUNT_NOT_FOUND, "Account with that email address or username not found."));
            }
            else
            {
                if (!user.IsActivated)
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.ACCOUNT_NOT_ACTIVATED, "Account has not been activated."));
                }
            }
            if (user != null)
            {
                if (user.IsActivated)
                {
                    // The product is looked up only for activated accounts. An inactive account
                    // therefore reports only ACCOUNT_NOT_ACTIVATED, even if the product code is
                    // also unknown.
                    product = Product.GetFromCode(package.ProductCode);
                    if(product == null)
                    {
                        response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.PRODUCT_NOT_FOUND, "Product with supplied code not found."));
                    }
                }
            }

            if (!response.HasErrors())
            {
                // Reaching here means both user and product were found, since a missing one adds
                // an error. The action is built before the licence check so that a licence failure
                // is logged as well.
                UserAction action = new UserAction(UserAction.ActionType.Login, user.Id, package.RequestIP, product.Id);

                //check license
                if (user.HasLicenseForProduct(package.ProductCode))
                {
                    response.Success(user.Identifier, "Login successful");
                } else
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.NO_LICENSE, "No license or expired license."));
                }

                // Records the success message or, on failure, the Value of the last error entry,
                // which at this point is the NO_LICENSE error just added.
                action.Create(response.ProcessSuccess ? response.Message : response.Errors.LastOrDefault().Value);

            }
        }


        /// <summary>
        /// Resolves the product from its code and leaves every check, including a missing product,
        /// to DoRegistration.
        /// </summary>
        public static void Register(DirectoryUser package, DirectoryResponse response)
        {
            Product product = Product.GetFromCode(package.ProductCode);
           
            DoRegistration(package, response, product);
        }

        /// <summary>
        /// Registers a batch, pairing package[i] with response.Responses[i], so Responses must hold
        /// at least as many entries as package. Found products are cached in productList by Code. A
        /// code that was not found is not cached and is looked up again for each entry that uses
        /// it. Example: codes A, A, B lead to two lookups when both exist.
        /// </summary>
        public static void Register(List<DirectoryUser> package, IsysDirectoryResponseBasket response)
        {
            List<Product> productList = new List<Product>();
            for (var i = 0; i < package.Count; i++)
            {
                Product productCheck = productList.FirstOrDefault(x => x.Code.Equals(package[i].ProductCode));
                if (productCheck == null)
                {
                    productCheck = Product.GetFromCode(package[i].ProductCode);
                    if (productCheck != null)
                    {
                        productList.Add(productCheck);
                    }
                }

                DoRegistration(package[i], response.Responses[i], productCheck);

                // Any entry that DoRegistration did not complete is marked failed with a generic
                // message.
                if (!response.Responses[i].Done())
                {
                    response.Responses[i].Fail("The request was not successful. Please review for errors.");
                }
            }
        }

        /// <summary>
        /// Validates one registration and creates the account only if no error was collected. A
        /// missing product stops at once. An empty email and a taken email are mutually exclusive
        /// checks, while the username check runs regardless, so the caller sees every clash in one
        /// response.
        /// </summary>
        private static void DoRegistration(DirectoryUser package, DirectoryResponse response, Product product)
        {
            if (product == null)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.PRODUCT_NOT_FOUND, "Product with supplied code not found."));
                return;
            }
            else if (string.IsNullOrWhiteSpace(package.Email))
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.EMAIL_EMPTY, "Email cannot be null or empty."));
            }
            else if (!IsEmailUnique(package.Email, product))
            {
                // When the email is taken, the response also carries the Identifier of the first
                // existing user with that email who is linked to this product. If no such user is
                // found, no identifier is set.
                var list = GetUsersFromEmailAndProduct(package.Email, product.Id);
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.EMAIL_NOT_AVAILABLE, "Email not available."));
                if (list.Any())
                {
                    response.UserIdentifier = list.FirstOrDefault().Identifier;
                }
            }

            // A blank username is allowed and skips the uniqueness check.
            if (!string.IsNullOrWhiteSpace(package.Username))
            {
                if (!IsUsernameUnique(package.Username))
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.USERNAME_NOT_AVAILABLE, "Username not available."));
                }
            }

            if (!response.HasErrors())
            {
                // The new User starts unactivated with a fresh Identifier. CreateAccount sets
                // activation, password and token before the first save.
                User user = new User(package.FirstName, package.LastName, package.Email, package.Username);
                if (user.CreateAccount(package, product))
                {
                    response.Success(user.Identifier, "User created successfully.");
                }
                else
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.UNABLE_TO_COMPLETE, "User could not be created at this time."));
                }
            }
        }




        /// <summary>
        /// Updates name, email and optionally username for the account found by Identifier. A
        /// missing product returns at once. A missing user still lets the email checks run, so all
        /// input errors are reported together. user is dereferenced only after HasErrors comes back
        /// false.
        /// </summary>
        public static void Update(DirectoryUpdate package, DirectoryResponse response)
        {
            Product product = Product.GetFromCode(package.ProductCode);
            if (product == null)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.PRODUCT_NOT_FOUND, "Product with supplied code not found."));
                return;
            }

            User user = User.GetFromIdentifier(package.UserIdentifier);
            if (user == null)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.USER_ACCOUNT_NOT_FOUND, "User account not found."));
            }

            //check email
            if (string.IsNullOrWhiteSpace(package.Email))
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.EMAIL_EMPTY, "Email cannot be null or empty."));
            } else if (!EmailHelper.ValidateEmail(package.Email))
            {
                // An invalid format is reported with the EMAIL_EMPTY type and differs from the
                // empty case only in its message.
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.EMAIL_EMPTY, "Email is not in valid format."));
            }

            if (!response.HasErrors())
            {
                string origEmailCompare = user.Email.ToLower();
                string newEmailCompare = package.Email.ToLower().Trim();

                string origUsernameCompare = !string.IsNullOrWhiteSpace(user.Username) ? user.Username.ToLower() : user.Username;
                // A blank username keeps its raw value (null, empty or whitespace) instead of
                // being lowercased.
                string newUsernameCompare = !string.IsNullOrWhiteSpace(package.Username) ? package.Username.ToLower().Trim() : package.Username;

                if (!origEmailCompare.Equals(newEmailCompare))
                { 
                    if(!IsEmailUnique(package.Email, product))
                    {
                        response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.EMAIL_NOT_AVAILABLE, "Email not available."));
                    }
                }


                // A null new username means no change is requested; UpdateAccount likewise keeps
                // the existing username when the package's is blank.
                if (newUsernameCompare != null && !newUsernameCompare.Equals(origUsernameCompare))
                {
                    if (!IsUsernameUnique(package.Username))
                    {
                        response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.USERNAME_NOT_AVAILABLE, "Username not available."));
                    }
                }


                if (!response.HasErrors())
                {
                    // UpdateAccount receives the package values, not the trimmed comparison
                    // strings, so the email is stored exactly as submitted.
                    if (user.UpdateAccount(package, product))
                    {
                        response.Success(user.Identifier, "User Update successful.");
                    }
                    else
                    {
                        response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.UNABLE_TO_COMPLETE, "User could not be updated at this time."));
                    }
                }

            }




        }

        /// <summary>
        /// Activates the account matched by an activation token. The lookup only finds
        /// non-activated, non-archived users that hold that LinkToken.
        /// </summary>
        public static void Activate(DirectoryToken package, DirectoryResponse response)
        {
            User user = User.GetFromActivationLink(package.Token);
            if(user == null)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.USER_ACCOUNT_NOT_FOUND, "User account not found."));
            }
            else if (user.IsActivated)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.ALREADY_ACTIVATED, "User already activated."));
            }

            if (!response.HasErrors())
            {
                // ActivateAccount replaces the password with a new random one and emails it, so a
                // password chosen at registration does not survive activation.
                if (user.ActivateAccount(package))
                {
                    response.Success(user.Identifier, "User account activation successful.");
                }
                else
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.UNABLE_TO_COMPLETE, "Unable to activate user."));
                }
            }
        }

        /// <summary>
        /// Starts a password reset for the account matched by email or username. The product is
        /// looked up only once the user is found, and it is needed for the action record and the
        /// email.
        /// </summary>
        public static void RequestPasswordReset(DirectoryPasswordReset package, DirectoryResponse response)
        {

            User user = User.GetFromEmailOrUsername(package.Credential);
            Product product = null;
            if (user == null)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.USER_ACCOUNT_NOT_FOUND, "Account with that email address or username not found."));
            }
            else
            {
                product = Product.GetFromCode(package.ProductCode);
                if (product == null)
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.PRODUCT_NOT_FOUND, "Product with supplied code not found."));
                }
            }


            if (!response.HasErrors())
            {
                if (user.SendPasswordResetRequest(package, product))
                {
                    response.Success(user.Identifier, "Password reset request email sent.");
                }
                else
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.UNABLE_TO_COMPLETE, "Unable to send password reset request email."));
                }
            }
        }

        /// <summary>
        /// Completes a reset from the emailed token. A missing user and a user no longer awaiting a
        /// reset get the same error. Because ResetPassword clears the token and the flag, a used
        /// link stops matching.
        /// </summary>
        public static void ConfirmPasswordReset(DirectoryToken package, DirectoryResponse response)
        {
            User user = User.GetFromPasswordResetLink(package.Token);

            if (user == null || !user.IsAwaitingPasswordReset)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.USER_ACCOUNT_NOT_FOUND, "User account not found or not awaiting password reset."));
            }

            if (!response.HasErrors())
            {
                if (user.ResetPassword(package))
                {
                    response.Success(user.Identifier, "Password reset successful.");
                }
                else
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.UNABLE_TO_COMPLETE, "Unable reset password."));
                }
            }
        }

        /// <summary>
        /// Changes the password after checking the current one against the stored hash. The hash
        /// check is skipped when the user is missing, since that error is already recorded.
        /// </summary>
        public static void ChangePassword(DirectoryPasswordChange package, DirectoryResponse response)
        {
            Product product = Product.GetFromCode(package.ProductCode);
            if (product == null)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.PRODUCT_NOT_FOUND, "Product with supplied code not found."));
                return;
            }

            User user = User.GetFromIdentifier(package.UserIdentifier);
            if (user == null)
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.USER_ACCOUNT_NOT_FOUND, "User account not found."));
            }

            if (string.IsNullOrWhiteSpace(package.CurrentPassword))
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.MISSING_CURRENT_PASSWORD, "Current Password cannot be null or empty."));
            }
            else if (user != null && !Encryption.ValidatePassword(package.CurrentPassword, user.Password))
            {
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.CURRENT_PASSWORD_INCORRECT, "The Current Password provided is incorrect."));
            }

            if (!response.HasErrors())
            {
                if (user.ChangePassword(package, product))
                {
                    response.Success(user.Identifier, "Password change successful.");
                }
                else
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.UNABLE_TO_COMPLETE, "Password could not be changed at this time."));
                }
            }
        }





        /// <summary>
        /// Writes the user, its UserMetaData and the UserProductCreationLink, plus a UserLicense
        /// for accounts activated at once, then the UserAction and the registration email, all in
        /// one transaction. Each Save returns the new row id, and an id below 1 is turned into an
        /// exception so the catch rolls back everything written so far.
        /// </summary>
        private bool CreateAccount(DirectoryUser package, Product product)
        {
            using (ConnectionShuttle connection = DataLayer.GetDataLayer.GetConnection("CreateAccount"))
            using (var tx = connection.Connection.BeginTransaction())
            {
                try
                {
                    //store user record
                    string tempPassword = string.IsNullOrWhiteSpace(package.Password) ? Encryption.RandomString(6) : package.Password;
                    // A blank package password is replaced by Encryption.RandomString(6). Only the
                    // hash is stored, while the plain value goes to the registration email below.
                    Password = Encryption.HashPassword(tempPassword);
                    // With two-step authentication, the account starts unactivated and gets a
                    // LinkToken for its activation link; otherwise it is active at once. Example:
                    // TwoStepAuthentcation true gives Activated 'N', a new token, no licence and
                    // the message "Account created.".
                    Activated = package.TwoStepAuthentcation ? 'N' : 'Y';
                    if (!IsActivated)
                    {
                        LinkToken = Guid.NewGuid().ToString();
                    }
                    // The user row is saved first because the action, metadata and licence rows
                    // all need its Id.
                    Id = Save(connection, tx);
                    if (Id < 1) { throw new Exception("Unable to save User"); }

                    UserAction action = new UserAction(UserAction.ActionType.AccountCreated, Id, package.RequestIP, product.Id);

                    //insert meta 
                    UserMetaData metaData = new UserMetaData(Id);
                    metaData.Id = metaData.Save(connection, tx);
                    if (metaData.Id < 1) { throw new Exception("Unable to save UserMetaData"); }

                    //store product link
                    UserProductCreationLink productLink = new UserProductCreationLink(metaData.Id, product.Id);
                    // The creation link ties the metadata to the product. ActivateAccount later
                    // reads it through GetLinkedProducts to grant licences.
                    productLink.Id = productLink.Save(connection, tx);
                    if (productLink.Id < 1) { throw new Exception("Unable to save UserProductCreationLink"); }

                    string resultMessage = "Account created.";
                    if (IsActivated)
                    {
                        // Only accounts active at creation get a licence here; for two-step
                        // accounts, ActivateAccount issues it.
                        UserLicense license = new UserLicense(product.Id, Id);
                        license.Id = license.Save(connection, tx);
                        if (license.Id < 1) { throw new Exception("Unable to save UserLicense"); }
                        resultMessage = "Account created and activated.";
                    } 

                    // The action built earlier is written last, so its message reflects whether a
                    // licence was granted.
                    action.Create(resultMessage, connection, tx);
                    if (action.Id < 1) { throw new Exception("Unable to save UserAction"); }


                    // The email is built inside the transaction with the plain temporary password,
                    // so if building it throws, the whole account is rolled back.
                    EmailBuilder.ConstructRegistrationEmail(new List<Product>() { product }, this, tempPassword, connection, tx);

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception rolls back, is logged at TRACE verbosity and is reported as
                    // false. The public caller turns that into UNABLE_TO_COMPLETE.
                    tx.Rollback();
                    ISYSLog.Exception(ex.Message, "Account creation", ex, VerbosityLevel.TRACE);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Marks the account active, clears the token and sets a new random password. It then
        /// grants a licence for each product linked to the user's metadata at creation, and emails
        /// the new password together with the products that received a licence.
        /// </summary>
        private bool ActivateAccount(DirectoryToken package)
        {
            using (ConnectionShuttle connection = DataLayer.GetDataLayer.GetConnection("ActivateAccount"))
            using (var tx = connection.Connection.BeginTransaction())
            {
                try
                {

                    string tempPassword = Encryption.RandomString(6);

                    //store user record   
                    Password = Encryption.HashPassword(tempPassword);
                    Activated = 'Y';
                    LinkToken = null;
                    Id = Save(connection, tx);
                    if (Id < 1) { throw new Exception("Unable to save User"); }

                    UserAction action = new UserAction(UserAction.ActionType.AccountActivated, Id, package.RequestIP);
                    action.Create("Account activated.", connection, tx);
                    if (action.Id < 1) { throw new Exception("Unable to save User Action"); }

                    UserMetaData metaData = UpdateMetaData(connection, tx);
                    // UpdateMetaData returns null when the user has no metadata row, and that is
                    // treated as a failure, just like a failed save.
                    if (metaData == null || metaData.Id < 1) { throw new Exception("Unable to save UserMetaData"); }

                    var productLinked = metaData.GetLinkedProducts();
                    List<Product> licensedProducts = new List<Product>();

                    if (productLinked != null && productLinked.Count > 0)
                    {
                        foreach (var product in productLinked)
                        {
                            UserLicense license = new UserLicense(product.Id, Id);
                            license.Id = license.Save(connection, tx);
                            // A licence whose save returns an id below 1 does not abort
                            // activation; its product is simply left out of the email list.
                            if (license.Id > 0)
                            {
                                licensedProducts.Add(product);
                            }
                        }
                    }


                    EmailBuilder.ConstructRegistrationEmail(licensedProducts, this, tempPassword, connection, tx);

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.Rollback();
                    ISYSLog.Exception(ex.Message, "Account activation", ex, VerbosityLevel.TRACE);
                    return false;
                }
            }

            // Failures return false from the catch, so reaching here means the save produced a
            // positive Id.
            return Id > 0;
        }

        /// <summary>
        /// Copies the package's email and names onto this user, and its username only when that is
        /// not blank. It then saves, updates the metadata and logs the action in one transaction.
        /// </summary>
        private bool UpdateAccount(DirectoryUpdate package, Product product)
        {
            using (ConnectionShuttle connection = DataLayer.GetDataLayer.GetConnection("UpdateAccount"))
            using (var tx = connection.Connection.BeginTransaction())
            {
                try
                {

                    bool emailChange = package.SendEmail ? !Email.Equals(package.Email) : false;

                    if (!string.IsNullOrWhiteSpace(package.Username))
                    {
                        Username = package.Username;
                    }
                    Email = package.Email;
                    FirstName = package.FirstName;
                    LastName = package.LastName;

                    Id = Save(connection, tx);
                    if (Id < 1) { throw new Exception("Unable to Update Account"); }

                    UserMetaData metaData = UpdateMetaData(connection, tx);
                    if (metaData == null || metaData.Id < 1) { throw new Exception("Unable to save UserMetaData"); }


                    UserAction action = new UserAction(UserAction.ActionType.AccountUpdate, Id, package.RequestIP, product.Id);
                    action.Create("User Update successful.", connection, tx);
                    if (action.Id < 1) { throw new Exception("Unable to save UserAction"); }


                    if (emailChange) EmailBuilder.ConstructProfileEmailChange(product, this, connection, tx);


                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.Rollback();
                    ISYSLog.Exception(ex.Message, "Account Update", ex, VerbosityLevel.TRACE);
                    return false;
                }
            }

            return Id > 0;
        }

        /// <summary>
        /// Sets a new password hash and, when SendEmail is set, mails the plain password. A blank
        /// NewPassword is replaced by a random one, which is only allowed when it can be emailed; a
        /// blank password with SendEmail false throws and rolls back.
        /// </summary>
        private bool ChangePassword(DirectoryPasswordChange package, Product product)
        {
            using (ConnectionShuttle connection = DataLayer.GetDataLayer.GetConnection("ChangePassword"))
            using (var tx = connection.Connection.BeginTransaction())
            {
                try
                {
                    // Example: an empty NewPassword with SendEmail true produces a random password
                    // that is saved and emailed. NewPassword "abc" with SendEmail false saves
                    // "abc" and sends nothing.
                    string tempPassword = string.IsNullOrWhiteSpace(package.NewPassword) ? Encryption.RandomString(6) : package.NewPassword;
                    if (string.IsNullOrWhiteSpace(package.NewPassword) && !package.SendEmail) { throw new Exception("No new password and no email to send one"); }
                    Password = Encryption.HashPassword(tempPassword);

                    Id = Save(connection, tx);
                    if (Id < 1) { throw new Exception("Unable to Change Password"); }

                    UserMetaData metaData = UpdateMetaData(connection, tx);
                    if (metaData == null || metaData.Id < 1) { throw new Exception("Unable to save UserMetaData"); }


                    UserAction action = new UserAction(UserAction.ActionType.PasswordChange, Id, package.RequestIP, product.Id);
                    action.Create("Password change successful.", connection, tx);
                    if (action.Id < 1) { throw new Exception("Unable to save User Action"); }

                    if (package.SendEmail) EmailBuilder.ConstructPasswordChange(product, this, tempPassword, connection, tx);

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.Rollback();
                    ISYSLog.Exception(ex.Message, "Change password", ex, VerbosityLevel.TRACE);
                    return false;
                }
            }

            return Id > 0;
        }

        /// <summary>
        /// Flags the account as awaiting a reset and gives it a fresh LinkToken, the one
        /// GetFromPasswordResetLink later matches. It then mails the reset request inside the same
        /// transaction.
        /// </summary>
        private bool SendPasswordResetRequest(DirectoryPasswordReset package, Product product)
        {
            using (ConnectionShuttle connection = DataLayer.GetDataLayer.GetConnection("SendPasswordResetRequest"))
            using (var tx = connection.Connection.BeginTransaction())
            {
                try
                {
                    AwaitingPasswordReset = 'Y';
                    // A new token replaces any earlier one, so only the latest emailed link still
                    // matches.
                    LinkToken = Guid.NewGuid().ToString();

                    Id = Save(connection, tx);
                    if (Id < 1) { throw new Exception("Unable to Send Password Reset Request"); }

                    UserMetaData metaData = UpdateMetaData(connection, tx);
                    if (metaData == null || metaData.Id < 1) { throw new Exception("Unable to save UserMetaData"); }

                    UserAction action = new UserAction(UserAction.ActionType.PasswordResetRequest, Id, package.RequestIP, product.Id);
                    action.Create("Password reset request received.", connection, tx);
                    if (action.Id < 1) { throw new Exception("Unable to save User Action"); }

                    EmailBuilder.ConstructPasswordResetRequestEmail(product, this, connection, tx);

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.Rollback();
                    ISYSLog.Exception(ex.Message, "Password reset request", ex, VerbosityLevel.TRACE);
                    return false;
                }
            }

            return Id > 0;
        }

        /// <summary>
        /// Finishes a reset by replacing the password with a random one and clearing both the token
        /// and the flag, so the link stops matching. The new password is then mailed.
        /// </summary>
        private bool ResetPassword(DirectoryToken package)
        {
            using (ConnectionShuttle connection = DataLayer.GetDataLayer.GetConnection("ResetPassword"))
            using (var tx = connection.Connection.BeginTransaction())
            {
                try
                {
                    string tempPassword = Encryption.RandomString(6);

                    Password = Encryption.HashPassword(tempPassword);
                    LinkToken = null;
                    AwaitingPasswordReset = 'N';

                    Id = Save(connection, tx);
                    if (Id < 1) { throw new Exception("Unable to Reset Password"); }

                    UserMetaData metaData = UpdateMetaData(connection, tx);
                    if (metaData == null || metaData.Id < 1) { throw new Exception("Unable to save UserMetaData"); }


                    // The product code comes from the token package and is looked up only here. An
                    // unknown code throws, so the password change is rolled back.
                    Product product = Product.GetFromCode(package.ProductCode);
                    if(product == null) { throw new Exception("Unable to find Product with code: "+ package.ProductCode); }

                    UserAction action = new UserAction(UserAction.ActionType.PasswordReset, Id, package.RequestIP, product.Id);
                    action.Create("Password reset successfully.", connection, tx);
                    if (action.Id < 1) { throw new Exception("Unable to save User Action"); }

                    EmailBuilder.ConstructPasswordResetConfirmationEmail(product, this, tempPassword, connection, tx);

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.Rollback();
                    ISYSLog.Exception(ex.Message, "Account activation", ex, VerbosityLevel.TRACE);
                    return false;
                }
            }

            return Id > 0;
        }

        /// <summary>
        /// True only when a licence exists for this user and product code, has already started, and
        /// either has no end or ends now or later, all compared in UTC. Example: a ValidFrom in the
        /// past with a null ValidTo gives true, while a ValidFrom in the future gives false
        /// whatever ValidTo is.
        /// </summary>
        private bool HasLicenseForProduct(string productCode)
        {
            var license = UserLicense.GetFromProductCode(productCode, Id);
            if(license != null)
            {
                if(license.ValidFrom <= DateTime.UtcNow)
                {
                    if(license.ValidTo != null)
                    {
                        return license.ValidTo.Value >= DateTime.UtcNow;
                    }
                    return true;
                }
                return false;
            }
            return false;
        }


        /// <summary>
        /// Stamps the metadata's Updated time and saves it within the caller's transaction when one
        /// is passed. The row is read with GetFromUserId, which takes no connection, and null is
        /// returned when the user has no metadata.
        /// </summary>
        private UserMetaData UpdateMetaData(ConnectionShuttle connection = null, IDbTransaction transaction = null)
        {
            UserMetaData metaData = UserMetaData.GetFromUserId(Id);
            if(metaData != null)
            {
                metaData.Updated = DateTime.UtcNow;
                metaData.Id = metaData.Save(connection, transaction);
            }
            return metaData;
        }

        /// <summary>
        /// Fetches a non-archived user by primary key, passing the Id and Archived values only as
        /// parameters, with no criteria string.
        /// </summary>
        public static User GetInstance(int primaryKey)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("Id", primaryKey, DataParameter.ParamDirection.Input));
            parameters.Add(new DataParameter("Archived", 'N', DataParameter.ParamDirection.Input));

            return DataLayer.GetDataLayer.GetObject<User>(null, null, null, null, null, parameters.ToArray());
        }

        public static User GetFromIdentifier(string identifier)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("identifier", identifier, DataParameter.ParamDirection.Input));
            parameters.Add(new DataParameter("archived", 'N', DataParameter.ParamDirection.Input));
            string criteria = "WHERE Identifier = @identifier AND Archived = @archived";

            return DataLayer.GetDataLayer.GetObject<User>(null, null, null, criteria, null, parameters.ToArray());
        }

        /// <summary>
        /// Matches email or username case-insensitively by lowering both sides. A null credential
        /// throws on ToLower before any query runs.
        /// </summary>
        public static User GetFromEmailOrUsername(string credential)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("credential", credential.ToLower(), DataParameter.ParamDirection.Input));
            parameters.Add(new DataParameter("archived", 'N', DataParameter.ParamDirection.Input));
            string criteria = "WHERE (LOWER(Email) = @credential OR LOWER(Username) = @credential) AND Archived = @archived";

            return DataLayer.GetDataLayer.GetObject<User>(null, null, null, criteria, null, parameters.ToArray());
        }

        /// <summary>
        /// Returns null when no user matches or when the password fails validation against the
        /// stored hash, so callers cannot tell the two apart.
        /// </summary>
        public static User Load(string credential, string password)
        {
            User user = GetFromEmailOrUsername(credential);

            if (user != null)
            {
                if (!Encryption.ValidatePassword(password, user.Password))
                {
                    user = null;
                }
            }
            return user;
        }

        /// <summary>
        /// The single 'N' parameter serves both Activated and Archived, so only unactivated,
        /// non-archived users match.
        /// </summary>
        public static User GetFromActivationLink(string token)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("token", token, DataParameter.ParamDirection.Input));
            parameters.Add(new DataParameter("state", 'N', DataParameter.ParamDirection.Input));
            string criteria = "WHERE LinkToken = @token AND Activated = @state AND Archived = @state";

            return DataLayer.GetDataLayer.GetObject<User>(null, null, null, criteria, null, parameters.ToArray());
        }

        /// <summary>
        /// Requires AwaitingPasswordReset = 'Y' as well as the token, so the same LinkToken stops
        /// matching once ResetPassword sets the flag back to 'N'.
        /// </summary>
        public static User GetFromPasswordResetLink(string token)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("token", token, DataParameter.ParamDirection.Input));
            parameters.Add(new DataParameter("forReset", 'Y', DataParameter.ParamDirection.Input));
            parameters.Add(new DataParameter("state", 'N', DataParameter.ParamDirection.Input));
            string criteria = "WHERE LinkToken = @token AND AwaitingPasswordReset = @forReset AND Archived = @state";

            return DataLayer.GetDataLayer.GetObject<User>(null, null, null, criteria, null, parameters.ToArray());
        }


        /// <summary>
        /// Passes the criteria and parameters straight to the data layer. Unlike the single-user
        /// lookups, it adds no Archived filter.
        /// </summary>
        public static List<User> GetList(string criteria, params DataParameter[] parameters)
        {
            return DataLayer.GetDataLayer.GetObjectList<User>(null, null, criteria, null, parameters);
        }



        /// <summary>
        /// Counts non-archived users whose lowercased email equals the trimmed, lowercased input; a
        /// count of zero means the email is unique.
        /// </summary>
        private static bool IsEmailUnique(string email, Product product)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            if(email != null) { email = email.ToLower().Trim(); }
            parameters.Add(new DataParameter("email", email, DataParameter.ParamDirection.Input));
            parameters.Add(new DataParameter("archived", 'N', DataParameter.ParamDirection.Input));
            string criteria = "WHERE LOWER(Email) = @email AND Archived = @archived";
            if (DataLayer.GetDataLayer.GetCount<User>(null, criteria, parameters: parameters.ToArray()) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A blank username counts as unique, so optional usernames never clash. Otherwise the
        /// count compares lowercased, trimmed values among non-archived users.
        /// </summary>
        private static bool IsUsernameUnique(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return true;
            }

            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("username", username.ToLower().Trim(), DataParameter.ParamDirection.Input));
            parameters.Add(new DataParameter("archived", 'N', DataParameter.ParamDirection.Input));
            string criteria = "WHERE LOWER(Username) = @username AND Archived = @archived";

            if (DataLayer.GetDataLayer.GetCount<User>(null, criteria, parameters: parameters.ToArray()) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds users with this email whose metadata links to the given product, by joining User
        /// through UserMetaData and UserProductCreationLink to Product.
        /// </summary>
        private static List<User> GetUsersFromEmailAndProduct(string email, int productId)
        {
            List<JoinParameters> joinList = new List<JoinParameters>(){
                new JoinParameters(type:JoinParameters.JoinType.Inner, table1:"User", field1:"Id", table2:"UserMetaData", field2:"UserId"),
                new JoinParameters(type:JoinParameters.JoinType.Inner, table1:"UserMetaData", field1:"Id", table2:"UserProductCreationLink", field2:"UserMetaDataId"),
                new JoinParameters(type:JoinParameters.JoinType.Inner, table1:"UserProductCreationLink", field1:"ProductId", table2:"Product", field2:"Id"),
            };

            DataParameter[] parameters = {
                new DataParameter("email", email, DataParameter.ParamDirection.Input),
                new DataParameter("ProductId", productId, DataParameter.ParamDirection.Input),
            };
            // SQLFieldName is a format string applied to each identifier, so the criteria uses the
            // data layer's quoting. Product.Id is table-qualified, while Email is left
            // unqualified.
            string criteria = "where " + string.Format(DataLayer.GetDataLayer.SQLFieldName, "Product") + "." + string.Format(DataLayer.GetDataLayer.SQLFieldName, "Id") + " = @ProductId AND " +  string.Format(DataLayer.GetDataLayer.SQLFieldName, "Email") + " = @email";


            return DataLayer.GetDataLayer.GetObjectListJoin<User>(null, null, criteria, joinList, null, parameters);
        }
    }
}
