/*
 * Exercises the account calls against the database. Each test registers users with password
 * secret1 under product APP, then checks the response, the stored User and UserLicense rows, the
 * recorded UserActions and the queued Messages. The helpers build each package and a fresh
 * DirectoryResponse the way Program's Call does, so the Business methods run without JSON; only
 * the batch test goes through Run and reads the printed JSON back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

using Business;

using isys.Common.Data;

using UserDirectoryRPC;

using Xunit;

using ErrorType = UserDirectoryRPC.DirectoryResponseError.Type;

namespace UserDirectory.Tests
{
    /// <summary>
    /// Each job called as Program joins it: the package and a new DirectoryResponse handed to the Business method.
    /// </summary>
    public class AccountTests : DatabaseTest
    {
        [Fact]
        public void RegisterActivatesLicensesAndQueuesLoginDetails()
        {
            // Without two-step, registration activates, licenses and mails the plain password all
            // at once.
            DirectoryResponse response = Register("ann@example.com", "ann");

            Assert.True(response.ProcessSuccess);
            User user = User.GetFromIdentifier(response.UserIdentifier);
            Assert.True(user.IsActivated);
            Assert.NotNull(UserLicense.GetFromProductId(App.Id, user.Id));
            Assert.Equal(UserAction.ActionType.AccountCreated, Actions().Single().Type);
            // Single also proves that exactly one message was queued.
            Message message = Message.GetUnsent().Single();
            Assert.Equal("APP Product Account Registration", message.Subject);
            Assert.Contains("Password: secret1", message.Body);
            // Loading by "ANN" finds the user registered as "ann", so the username match ignores
            // case.
            Assert.NotNull(User.Load("ANN", "secret1"));
        }

        [Fact]
        public void RegisterWithTwoStepWaitsForActivation()
        {
            User user = User.GetFromIdentifier(Register("bob@example.com", twoStep: true).UserIdentifier);

            Assert.False(user.IsActivated);
            Assert.Null(UserLicense.GetFromProductId(App.Id, user.Id));
            // The activation link carries the user's LinkToken.
            Assert.Contains("http://localhost/activate?token=" + user.LinkToken, Message.GetUnsent().Single().Body);
        }

        [Fact]
        public void RegisterRefusesTakenEmptyOrUnknownValues()
        {
            string ann = Register("ann@example.com", "ann").UserIdentifier;
            AddProduct("OTHER");

            DirectoryResponse sameProduct = Register("ANN@example.com");
            Assert.Equal(ErrorType.EMAIL_NOT_AVAILABLE, sameProduct.Errors.Single().Key);
            // When the email is already taken in the same product, the refusal still names the
            // existing user; under another product it names none.
            Assert.Equal(ann, sameProduct.UserIdentifier);
            DirectoryResponse otherProduct = Register("ann@example.com", productCode: "OTHER");
            Assert.Equal(ErrorType.EMAIL_NOT_AVAILABLE, otherProduct.Errors.Single().Key);
            Assert.Null(otherProduct.UserIdentifier);
            // An email of only whitespace counts as empty.
            Assert.Equal(ErrorType.EMAIL_EMPTY, Register(" ").Errors.Single().Key);
            // "ANN" clashes with "ann", so the username check ignores case.
            Assert.Equal(ErrorType.USERNAME_NOT_AVAILABLE, Register("cy@example.com", "ANN").Errors.Single().Key);
            Assert.Equal(ErrorType.PRODUCT_NOT_FOUND, Register("dee@example.com", productCode: "NONE").Errors.Single().Key);
            // After four refused registrations, only ann's row exists.
            Assert.Single(User.GetList(null));
        }

        [Fact]
        public void RegisterBatchAnswersEachPackageThroughTheStart()
        {
            // Both packages use the same email, so the second one sees the first one's
            // registration: responses[0] succeeds and responses[1] gets EMAIL_NOT_AVAILABLE.
            JsonElement responses = Run("Register", "[{\"ProductCode\":\"APP\",\"Email\":\"ann@example.com\"},{\"ProductCode\":\"APP\",\"Email\":\"ann@example.com\"}]")
                .GetProperty("Responses");

            Assert.True(responses[0].GetProperty("ProcessSuccess").GetBoolean());
            Assert.False(responses[1].GetProperty("ProcessSuccess").GetBoolean());
            Assert.Equal("The request was not successful. Please review for errors.", responses[1].GetProperty("Message").GetString());
            // Key arrives as a name, not a number, because Program's options include
            // JsonStringEnumConverter.
            Assert.Equal("EMAIL_NOT_AVAILABLE", responses[1].GetProperty("Errors")[0].GetProperty("Key").GetString());
        }

        [Fact]
        public void ActivateLicensesAndSendsANewPassword()
        {
            User user = User.GetFromIdentifier(Register("bob@example.com", "bob", twoStep: true).UserIdentifier);
            DirectoryToken token = new DirectoryToken { Token = user.LinkToken, ProductCode = "APP" };

            Assert.True(Call(User.Activate, token).ProcessSuccess);
            user = User.GetFromIdentifier(user.Identifier);
            Assert.True(user.IsActivated);
            // Activation clears the token, so it can't be reused.
            Assert.Null(user.LinkToken);
            Assert.NotNull(UserLicense.GetFromProductId(App.Id, user.Id));
            // Only one queued message holds "Password: ", so the registration mail of a two-step
            // account carries no password; the new one is taken from the activation mail.
            string password = Regex.Match(Message.GetUnsent().Single(x => x.Body.Contains("Password: ")).Body, "Password: (\\w+)").Groups[1].Value;
            Assert.True(Login("bob", password, "APP").ProcessSuccess);
            // Once the token is cleared, using it again gives USER_ACCOUNT_NOT_FOUND.
            Assert.Equal(ErrorType.USER_ACCOUNT_NOT_FOUND, Call(User.Activate, token).Errors.Single().Key);
        }

        [Fact]
        public void LoginSucceedsAndRecordsTheAttempt()
        {
            string identifier = Register("ann@example.com", "ann").UserIdentifier;

            // "Ann" logs in the user registered as "ann".
            DirectoryResponse response = Login("Ann", "secret1", "APP");

            Assert.True(response.ProcessSuccess);
            Assert.Equal(identifier, response.UserIdentifier);
            UserAction action = Actions().Single(x => x.Type == UserAction.ActionType.Login);
            Assert.Equal("Login successful", action.Result);
            Assert.Equal(App.Id, action.ProductId);
        }

        [Fact]
        public void LoginRefusesEachFailedCheck()
        {
            User ann = User.GetFromIdentifier(Register("ann@example.com", "ann").UserIdentifier);
            Register("bob@example.com", "bob", twoStep: true);
            AddProduct("OTHER");

            // A wrong or missing password gives the same error as an unknown account.
            Assert.Equal(ErrorType.USER_ACCOUNT_NOT_FOUND, Login("ann", "wrong", "APP").Errors.Single().Key);
            Assert.Equal(ErrorType.USER_ACCOUNT_NOT_FOUND, Login("ann", null, "APP").Errors.Single().Key);
            Assert.Equal(ErrorType.ACCOUNT_NOT_ACTIVATED, Login("bob", "secret1", "APP").Errors.Single().Key);
            Assert.Equal(ErrorType.PRODUCT_NOT_FOUND, Login("ann", "secret1", "NONE").Errors.Single().Key);
            // OTHER exists but ann holds no license for it.
            Assert.Equal(ErrorType.NO_LICENSE, Login("ann", "secret1", "OTHER").Errors.Single().Key);
            UserLicense license = UserLicense.GetFromProductId(App.Id, ann.Id);
            // A ValidTo of yesterday makes the license expired.
            license.ValidTo = DateTime.UtcNow.AddDays(-1);
            license.Save();
            Assert.Equal(ErrorType.NO_LICENSE, Login("ann", "secret1", "APP").Errors.Single().Key);
            // A ValidFrom of tomorrow with no end also counts as no license.
            license.ValidFrom = DateTime.UtcNow.AddDays(1);
            license.ValidTo = null;
            license.Save();
            Assert.Equal(ErrorType.NO_LICENSE, Login("ann", "secret1", "APP").Errors.Single().Key);
            // The three NO_LICENSE logins (OTHER, expired, not yet valid) each record a Login
            // action with this result, which gives 3.
            Assert.Equal(3, Actions().Count(x => x.Type == UserAction.ActionType.Login && x.Result == "No license or expired license."));
        }

        [Fact]
        public void UpdateSavesTheFieldsAndQueuesTheEmailChange()
        {
            string identifier = Register("ann@example.com", "ann").UserIdentifier;

            Assert.True(Update(identifier, "ann.new@example.com", "annie", true).ProcessSuccess);

            User user = User.GetFromIdentifier(identifier);
            Assert.Equal("ann.new@example.com", user.Email);
            Assert.Equal("annie", user.Username);
            // The Update helper always sends LastName Smith, so "Smith" shows the update was
            // saved.
            Assert.Equal("Smith", user.LastName);
            Assert.Equal("ann.new@example.com", Message.GetUnsent().Single(x => x.Subject == "Login Email Changed").RecipientEmail);
        }

        [Fact]
        public void UpdateRefusesBadOrTakenValues()
        {
            string identifier = Register("ann@example.com", "ann").UserIdentifier;
            Register("bob@example.com", "bob");

            // A malformed address gives the same error as an empty one.
            Assert.Equal(ErrorType.EMAIL_EMPTY, Update(identifier, "not an email", null).Errors.Single().Key);
            Assert.Equal(ErrorType.EMAIL_NOT_AVAILABLE, Update(identifier, "BOB@example.com", "ann").Errors.Single().Key);
            Assert.Equal(ErrorType.USERNAME_NOT_AVAILABLE, Update(identifier, "ann@example.com", "Bob").Errors.Single().Key);
            string noUsername = Register("cy@example.com").UserIdentifier;
            // A user registered without a username still can't take one that is in use.
            Assert.Equal(ErrorType.USERNAME_NOT_AVAILABLE, Update(noUsername, "cy@example.com", "bob").Errors.Single().Key);
            Assert.Equal(ErrorType.USER_ACCOUNT_NOT_FOUND, Update("none", "ann@example.com", null).Errors.Single().Key);
            // LastName is still "Lee", so none of the refused updates saved anything.
            Assert.Equal("Lee", User.GetFromIdentifier(identifier).LastName);
        }

        [Fact]
        public void RequestPasswordResetQueuesTheResetLink()
        {
            string identifier = Register("ann@example.com", "ann").UserIdentifier;

            Assert.True(RequestPasswordReset("ann@example.com").ProcessSuccess);

            User user = User.GetFromIdentifier(identifier);
            // The reset request marks the user as awaiting a reset and puts the LinkToken into the
            // first of two mails.
            Assert.True(user.IsAwaitingPasswordReset);
            Assert.Contains("http://localhost/reset?token=" + user.LinkToken, Message.GetUnsent().Single(x => x.Subject == "Password Change Request 1/2").Body);
            Assert.Equal(ErrorType.USER_ACCOUNT_NOT_FOUND, RequestPasswordReset("nobody").Errors.Single().Key);
        }

        [Fact]
        public void ConfirmPasswordResetGivesANewPassword()
        {
            string identifier = Register("ann@example.com", "ann").UserIdentifier;
            // A reset can be requested by username as well as by email.
            RequestPasswordReset("ann");
            DirectoryToken token = new DirectoryToken { Token = User.GetFromIdentifier(identifier).LinkToken, ProductCode = "APP" };

            Assert.True(Call(User.ConfirmPasswordReset, token).ProcessSuccess);

            Assert.False(User.GetFromIdentifier(identifier).IsAwaitingPasswordReset);
            string body = Message.GetUnsent().Single(x => x.Subject == "Password Change Request 2/2").Body;
            // This body has no space after "password:", so the pattern matches the text directly.
            Assert.NotNull(User.Load("ann", Regex.Match(body, "following password:(\\w+)").Groups[1].Value));
            // The old password stops working once the reset is confirmed.
            Assert.Null(User.Load("ann", "secret1"));
            Assert.Equal(ErrorType.USER_ACCOUNT_NOT_FOUND, Call(User.ConfirmPasswordReset, token).Errors.Single().Key);
        }

        [Fact]
        public void ChangePasswordChecksTheCurrentOne()
        {
            string identifier = Register("ann@example.com", "ann").UserIdentifier;

            // An empty current password is reported apart from a wrong one.
            Assert.Equal(ErrorType.MISSING_CURRENT_PASSWORD, ChangePassword(identifier, "").Errors.Single().Key);
            Assert.Equal(ErrorType.CURRENT_PASSWORD_INCORRECT, ChangePassword(identifier, "wrong").Errors.Single().Key);
            Assert.True(ChangePassword(identifier, "secret1").ProcessSuccess);

            Assert.NotNull(User.Load("ann", "changed1"));
            // SendEmail is true in the helper, so the new password is mailed.
            Assert.Contains("changed1", Message.GetUnsent().Single(x => x.Subject == "Password Change").Body);
        }

        [Fact]
        public void UpdateLicenseAssignsOnce()
        {
            string identifier = Register("ann@example.com", "ann").UserIdentifier;
            AddProduct("OTHER");

            Assert.True(UpdateLicense(identifier, "OTHER", DirectoryProductLicense.LicenseAction.Assign).ProcessSuccess);

            Assert.True(Login("ann", "secret1", "OTHER").ProcessSuccess);
            // A second Assign of the same product gives Duplicate.
            Assert.Equal(ErrorType.Duplicate, UpdateLicense(identifier, "OTHER", DirectoryProductLicense.LicenseAction.Assign).Errors.Single().Key);
        }

        [Fact]
        public void UpdateLicenseUnassignArchivesTheLicenceAndUser()
        {
            User ann = User.GetFromIdentifier(Register("ann@example.com", "ann").UserIdentifier);
            string bob = Register("bob@example.com", "bob", twoStep: true).UserIdentifier;

            Assert.True(UpdateLicense(ann.Identifier, "APP", DirectoryProductLicense.LicenseAction.Unassign).ProcessSuccess);

            Assert.Null(UserLicense.GetFromProductId(App.Id, ann.Id));
            // After unassigning, neither the license nor the user is found by the lookups.
            Assert.Null(User.GetFromIdentifier(ann.Identifier));
            // bob is unactivated and holds no APP license; First is used because more than one
            // error may come back.
            Assert.Equal(ErrorType.Value, UpdateLicense(bob, "APP", DirectoryProductLicense.LicenseAction.Unassign).Errors.First().Key);
            Assert.Equal(ErrorType.User, UpdateLicense("none", "APP", DirectoryProductLicense.LicenseAction.Assign).Errors.Single().Key);
            Assert.Equal(ErrorType.Product, UpdateLicense(bob, "NONE", DirectoryProductLicense.LicenseAction.Assign).Errors.Single().Key);
        }

        /// <summary>
        /// Does what Program's Call&lt;T&gt; does, but takes a built package instead of JSON.
        /// </summary>
        private static DirectoryResponse Call<T>(Action<T, DirectoryResponse> method, T package)
        {
            DirectoryResponse response = new DirectoryResponse();
            method(package, response);
            return response;
        }

        private static DirectoryResponse Register(string email, string username = null, bool twoStep = false, string productCode = "APP")
        {
            return Call<DirectoryUser>(User.Register, new DirectoryUser
            {
                ProductCode = productCode, Email = email, Username = username, FirstName = "Ann", LastName = "Lee", Password = "secret1",
                TwoStepAuthentcation = twoStep, RequestIP = "127.0.0.1"
            });
        }

        private static DirectoryResponse Login(string credential, string password, string productCode)
        {
            return Call(User.Login, new DirectoryLogin { Credential = credential, Password = password, ProductCode = productCode });
        }

        private static DirectoryResponse Update(string identifier, string email, string username, bool sendEmail = false)
        {
            return Call(User.Update, new DirectoryUpdate
            {
                ProductCode = "APP", UserIdentifier = identifier, Email = email, Username = username, FirstName = "Ann", LastName = "Smith", SendEmail = sendEmail
            });
        }

        private static DirectoryResponse RequestPasswordReset(string credential)
        {
            return Call(User.RequestPasswordReset, new DirectoryPasswordReset { Credential = credential, ProductCode = "APP" });
        }

        private static DirectoryResponse ChangePassword(string identifier, string currentPassword)
        {
            // NewPassword is always "changed1", and SendEmail is on so the change is mailed.
            return Call(User.ChangePassword, new DirectoryPasswordChange
            {
                ProductCode = "APP", UserIdentifier = identifier, CurrentPassword = currentPassword, NewPassword = "changed1", SendEmail = true
            });
        }

        private static DirectoryResponse UpdateLicense(string identifier, string productCode, DirectoryProductLicense.LicenseAction action)
        {
            return Call(UserLicense.Update, new DirectoryProductLicense { ProductCode = productCode, UserIdentifier = identifier, EnumAction = action });
        }

        private static List<UserAction> Actions()
        {
            // With no criteria and no parameters, every UserAction row comes back.
            return DataLayer.GetDataLayer.GetObjectList<UserAction>();
        }
    }
}
