/*
 * Base class for persisted entities. Save inspects the subclass's members to find its key field,
 * updates the row when the key is positive and inserts it otherwise, and runs the PreSave and
 * PostSave hooks around the write. Delete removes the row through the same shared data layer.
 */
using System.Data;
using System.Linq;

using isys.Common.Data;

namespace Business
{
    public abstract class CRUDable
    {
        /// <summary>
        /// Example: a new object with key 0 is inserted, and if the insert returns 42, the key
        /// becomes 42, PostSave(42) runs and 42 is returned. The connection and transaction let the
        /// caller enlist this write in its own work.
        /// </summary>
        public virtual int Save(ConnectionShuttle connection = null, IDbTransaction transaction = null)
        {
            MainDataLayer dataLayer = DataLayer.GetDataLayer;
            KeyFieldProperty keyfieldProperty = dataLayer.GetKeyFieldProperties(GetType().GetMembers(),
                    this).FirstOrDefault();
            if (keyfieldProperty == null)
                throw new System.Exception("Could not get key fields");
            PreSave(this);
            if (keyfieldProperty.Value != null && int.Parse(keyfieldProperty.Value.ToString()) > 0)
                dataLayer.UpdateObject(this, connection, transaction, null);
            else
                keyfieldProperty.Value =
                    dataLayer.InsertObject(connection, transaction, this, null, null)[0].Value;
            var keyFieldValue = int.Parse(keyfieldProperty.Value.ToString());
            PostSave(keyFieldValue);
            return keyFieldValue;
        }

        public virtual void PreSave(object objectToSave)
        {
        }
        public virtual void PostSave(int key)
        {
        }
        public virtual void Delete()
        {
            DataLayer.GetDataLayer.DeleteObject(this, null);
        }
    }
}
