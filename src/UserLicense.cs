/*
 * Maps the UserLicense table, which links a user to a product, and handles directory requests to
 * assign or unassign such a link. Update resolves the product by code and the user by identifier,
 * then either inserts a new license or archives the active one, reporting the outcome on the
 * response. The static getters find licenses that are not archived, either alone or filtered by
 * product id or product code.
 */
using System;
using System.Collections.Generic;

using isys.Common.Data;
using isys.Common.Data.DataAttributes;

using ISYSLogging;

using UserDirectoryRPC;

namespace Business
{
    [TableMapping("UserLicense")]
    public class UserLicense : CRUDable
    {
        public UserLicense()
        {
        }

        /// <summary>
        /// Created and ValidFrom both start at the current UTC time, and ValidTo stays null.
        /// </summary>
        public UserLicense(int productId, int userId)
        {
            this.ProductId = productId;
            this.UserId = userId;
            this.Created = DateTime.UtcNow;
            this.ValidFrom = DateTime.UtcNow;
            this.Archived = 'N';
        }

        [DataMapping("Id")]
        [TableUniqueKey]
        public int Id { get; set; }
        [DataMapping("UserId", true)]
        public int UserId { get; set; }
        [DataMapping("ProductId", true)]
        public int ProductId { get; set; }
        [DataMapping("Created", true)]
        public DateTime Created { get; set; }
        [DataMapping("Updated", true)]
        public DateTime? Updated { get; set; }
        [DataMapping("ValidFrom", true)]
        public DateTime ValidFrom { get; set; }
        [DataMapping("ValidTo", true)]
        public DateTime? ValidTo { get; set; }
        [DataMapping("Archived", true)]
        public char Archived { get; set; }

        /// <summary>
        /// Errors are reported through response instead of being thrown. Any exception inside is
        /// logged and turned into a generic failure.
        /// </summary>
        public static void Update(DirectoryProductLicense package, DirectoryResponse response)
        {
            try
            {
                Product product = Product.GetFromCode(package.ProductCode);
                if (product == null)
                {
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.Product, "Product with supplied code not found."));
                    return;
                }
                User user = User.GetFromIdentifier(package.UserIdentifier);
                if (user == null)
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.User, "User account not found."));
                // Stops here when the user lookup added an error, before user.Id is read.
                if (response.HasErrors())
                    return;
                // Only a non-archived license counts, so a user whose earlier license was
                // unassigned can be assigned again and gets a new row.
                UserLicense userLicense = UserLicense.GetFromProductId(product.Id, user.Id);
                switch (package.EnumAction)
                {
                    case DirectoryProductLicense.LicenseAction.Assign:
                        if (userLicense == null)
                        {
                            userLicense = new UserLicense(product.Id, user.Id);
                            // Save inserts because the new license has key 0. The returned key is
                            // stored so the success check below sees it.
                            userLicense.Id = userLicense.Save();
                        }
                        else
                            response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.Duplicate, "The User already has a license though it may now be invalid"));
                        break;
                    case DirectoryProductLicense.LicenseAction.Unassign:
                        if (userLicense != null)
                        {
                            // Archiving is done as an update: the existing key is positive, so
                            // Save updates the row instead of inserting one.
                            userLicense.Updated = DateTime.UtcNow;
                            userLicense.Archived = 'Y';
                            userLicense.Id = userLicense.Save();
                            if (userLicense.Id > 0)
                            {
                                // After the license is archived, the license's user is loaded and
                                // archived too, so unassigning a product also archives the user
                                // account.
                                User validateUserIsDeleted = User.GetInstance(userLicense.UserId);
                                if (validateUserIsDeleted != null)
                                {
                                    validateUserIsDeleted.Archived = 'Y';
                                    validateUserIsDeleted.Save();
                                }
                            }
                        }
                        else
                            response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.Value, "No previous license could be found to unassign"));
                        break;
                }
                // Success requires a license with a positive key after the action. An Unassign
                // that found no license leaves userLicense null, so it reaches this error as well.
                if (userLicense != null && userLicense.Id > 0)
                    response.Success(user.Identifier, "License change successful");
                else
                    response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.Value, "License could not be changed at this time"));
            }
            catch (Exception e)
            {
                ISYSLog.Exception(e.Message, "User License Update", e);
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.Value, "License could not be changed at this time"));
            }
        }

        public static UserLicense GetInstance(int primaryKey)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("Id", primaryKey));
            parameters.Add(new DataParameter("Archived", 'N'));
            return DataLayer.GetDataLayer.GetObject<UserLicense>(parameterList: parameters.ToArray());
        }

        /// <summary>
        /// criteria and parameters pass straight to the data layer.
        /// </summary>
        public static List<UserLicense> GetList(string criteria, params DataParameter[] parameters)
        {
            return DataLayer.GetDataLayer.GetObjectList<UserLicense>(criteria: criteria, parameterList: parameters);
        }

        public static UserLicense GetFromProductCode(string productCode, int userId)
        {
            if (string.IsNullOrWhiteSpace(productCode))
                return null;
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("archived", 'N'));
            parameters.Add(new DataParameter("code", productCode));
            parameters.Add(new DataParameter("user", userId));
            List<JoinParameters> joins = new List<JoinParameters>();
            joins.Add(new JoinParameters("UserLicense", "ProductId", "Product", "Id", JoinParameters.JoinType.Inner));
            string criteria = "WHERE Product.Code = @code AND Product.Archived = @archived AND UserLicense.Archived = @archived AND UserLicense.UserId = @user";
            return DataLayer.GetDataLayer.GetObjectJoin<UserLicense>(null, null, joins, criteria, null, parameters.ToArray());
        }

        /// <summary>
        /// Looks up the active license for one product-user pair. Update relies on this to choose
        /// between inserting a license and reporting a duplicate.
        /// </summary>
        public static UserLicense GetFromProductId(int productId, int userId)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("archived", 'N'));
            parameters.Add(new DataParameter("productId", productId));
            parameters.Add(new DataParameter("userId", userId));
            string criteria = "WHERE ProductId = @productId AND UserId = @userId AND Archived = @archived";
            return DataLayer.GetDataLayer.GetObject<UserLicense>(null, null, null, criteria, parameterList: parameters.ToArray());
        }
    }
}
