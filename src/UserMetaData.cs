/*
 * Maps per-user metadata rows and links them to products through UserProductCreationLink records.
 * GetLinkedProducts follows that link: it loads the links for this row's Id and turns their
 * product ids into Product objects.
 */
using isys.Common.Data;
using isys.Common.Data.DataAttributes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Business
{
    [TableMapping("UserMetaData")]
    public class UserMetaData : CRUDable
    {
        #region Constructors

        public UserMetaData()
        {

        }
        /// <summary>
        /// Sets Created to the current UTC time and Archived to 'N'; Updated stays null and Id
        /// stays 0.
        /// </summary>
        public UserMetaData(int userId) : base()
        {
            this.UserId = userId;
            this.Created = DateTime.UtcNow;
            this.Archived = 'N';
        }

        #endregion

        #region Properties

        [TableUniqueKey]
        [DataMapping("Id", false)]
        public int Id { get; set; }
        [DataMapping("UserId")]
        public int UserId { get; set; }
        [DataMapping("Created")]
        public DateTime Created { get; set; }
        [DataMapping("Updated")]
        public DateTime? Updated { get; set; }
        [DataMapping("Archived")]
        public char Archived { get; set; }

        #endregion

        #region Methods

        public static UserMetaData GetFromUserId(int userId)
        {
            // Looks up the row by UserId together with an Archived value of 'N'.
            return DataLayer.GetDataLayer.GetObject<UserMetaData>(null, null, null, null, null, new DataParameter("UserId", userId), new DataParameter("Archived", 'N'));
        }
        public static List<UserMetaData> GetList(string criteria, params DataParameter[] parameters)
        {
            return DataLayer.GetDataLayer.GetObjectList<UserMetaData>(null, null, criteria, null, parameters);
        }
        public List<Product> GetLinkedProducts()
        {
            var links = UserProductCreationLink.GetFromMetaId(this.Id);

            // With no links, an empty list is returned and Product is not called.
            if (links.Count == 0)
                return new List<Product>();

            // For example, links with ProductId 3 and 7 produce a call with [3, 7]; repeated ids
            // are passed through as they are.
            return Product.GetListFromProductIds(links.Select(x => x.ProductId).ToList());
        }

        #endregion
    }
}
