/*
 * Maps the CustomerUserLink table, with an Id key and UserId and SiteId columns, and adds no
 * methods beyond those of CRUDable.
 */
using isys.Common.Data;
using isys.Common.Data.DataAttributes;

namespace Business
{
    [TableMapping("CustomerUserLink")]
    public class CustomerUserLink : CRUDable
    {
        #region Properties

        [TableUniqueKey]
        [DataMapping("Id", false)]
        public int Id { get; set; }
        [DataMapping("UserId")]
        public int UserId { get; set; }
        [DataMapping("SiteId")]
        public int SiteId { get; set; }

        #endregion
    }
}
