/*
 * Maps the Customer table to a CRUDable class and offers two static lookups through the shared
 * data layer: one row by key, or a list filtered by caller-supplied criteria.
 */
using isys.Common.Data;
using isys.Common.Data.DataAttributes;
using System;
using System.Collections.Generic;

namespace Business
{
    [TableMapping("Customer")]
    public class Customer : CRUDable
    {
        #region Properties

        [TableUniqueKey]
        [DataMapping("Id", false)]
        public int Id { get; set; }
        [DataMapping("Name")]
        public string Name { get; set; }
        [DataMapping("Created")]
        public DateTime Created { get; set; }
        [DataMapping("Archived")]
        public char Archived { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Sends the key and an Archived value of 'N' as DataParameters, while the criteria and
        /// other GetObject arguments stay null.
        /// </summary>
        public static Customer GetInstance(int primaryKey)
        {
            return DataLayer.GetDataLayer.GetObject<Customer>(null, null, null, null, null, new List<DataParameter>()
            {
                new DataParameter("Id", primaryKey),
                new DataParameter("Archived", 'N')
            }.ToArray());
        }
        public static List<Customer> GetList(string criteria, params DataParameter[] parameters)
        {
            return DataLayer.GetDataLayer.GetObjectList<Customer>(null, null, criteria, null, parameters);
        }

        #endregion
    }
}
