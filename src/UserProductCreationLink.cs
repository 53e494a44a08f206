/*
 * Maps rows that tie a UserMetaData record to a product, and lists them by metadata id for
 * UserMetaData.GetLinkedProducts.
 */
using isys.Common.Data;
using isys.Common.Data.DataAttributes;
using System.Collections.Generic;

namespace Business
{
    [TableMapping("UserProductCreationLink")]
    public class UserProductCreationLink : CRUDable
    {
        #region Constructors

        public UserProductCreationLink()
        {

        }
        /// <summary>
        /// Sets only the two foreign keys; Id stays 0.
        /// </summary>
        public UserProductCreationLink(int metaDataId, int productId)
        {
            this.UserMetaDataId = metaDataId;
            this.ProductId = productId;
        }

        #endregion

        #region Properties

        [TableUniqueKey]
        [DataMapping("Id", false)]
        public int Id { get; set; }
        [DataMapping("UserMetaDataId")]
        public int UserMetaDataId { get; set; }
        [DataMapping("ProductId")]
        public int ProductId { get; set; }

        #endregion

        #region Methods

        public static List<UserProductCreationLink> GetFromMetaId(int metaDataId)
        {
            // The metadata id is passed as the parameter named metaDataId, matching the
            // @metaDataId placeholder, instead of being written into the WHERE text.
            return DataLayer.GetDataLayer.GetObjectList<UserProductCreationLink>(null, null, "WHERE UserMetaDataId = @metaDataId", null,
                new DataParameter("metaDataId", metaDataId));
        }

        #endregion
    }
}
