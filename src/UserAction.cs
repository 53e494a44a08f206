/*
 * Records one user event, such as a login or password reset, as a row in the UserAction table. A
 * constructor fills in the type, user, requester IP, optional product and current UTC time. Create
 * then stores the outcome text and saves the row.
 */
using isys.Common.Data;
using isys.Common.Data.DataAttributes;
using System;

namespace Business
{
    [TableMapping("UserAction")]
    public class UserAction : CRUDable
    {
        #region Nested Enums & Namespaces

        public enum ActionType { Login, PasswordResetRequest, PasswordReset, AccountUpdate, AccountCreated, AccountActivated, PasswordChange };

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Leaves every property at its default, so Date is not set here; only the other
        /// constructors set it.
        /// </summary>
        public UserAction() { }
        public UserAction(ActionType type, int userId, string requestIP)
            : base()
        {
            // With no product given, ProductId stays null.
            this.SetConstructorValues(type, userId, requestIP, null);
        }
        public UserAction(ActionType type, int userId, string requestIP, int productId)
            : base()
        {
            this.SetConstructorValues(type, userId, requestIP, productId);
        }

        #endregion

        #region Properties

        [TableUniqueKey]
        [DataMapping("Id", false)]
        public int Id { get; set; }
        [DataMapping("UserId")]
        public int UserId { get; set; }
        [DataMapping("RequesterIP")]
        public string RequesterIP { get; set; }
        [DataMapping("Date")]
        public DateTime Date { get; set; }
        [DataMapping("ProductId")]
        public int? ProductId { get; set; }
        [DataMapping("Type")]
        public ActionType Type { get; set; }
        [DataMapping("Result")]
        public string Result { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Result is set before saving so that it is written with the row. The optional connection
        /// and transaction go straight to Save, which lets the caller make this write part of its
        /// own transaction. Returns the same instance so calls can be chained.
        /// </summary>
        public UserAction Create(string result, ConnectionShuttle connection = null, System.Data.IDbTransaction transaction = null)
        {
            this.Result = result;
            this.Id = this.Save(connection, transaction);

            return this;
        }
        private void SetConstructorValues(ActionType type, int userId, string requestIP, int? productId = null)
        {
            this.Type = type;
            this.UserId = userId;
            this.RequesterIP = requestIP;
            this.Date = DateTime.UtcNow;
            this.ProductId = productId;
        }

        #endregion
    }
}
