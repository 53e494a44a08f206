/*
 * Maps the Product table and offers lookups that skip archived rows. Products can be found by key,
 * by product code, by a free criteria string, or by a list of ids turned into an IN clause.
 */
using System;
using System.Collections.Generic;

using isys.Common.Data;
using isys.Common.Data.DataAttributes;

namespace Business
{
    [TableMapping("Product")]
    public class Product : CRUDable
    {
        /// <summary>
        /// New products default to live, since every lookup here filters on Archived 'N'.
        /// </summary>
        public Product()
        {
            this.Archived = 'N';
        }

        [DataMapping("Id")]
        [TableUniqueKey]
        public int Id { get; set; }
        [DataMapping("Name", true)]
        public string Name { get; set; }
        [DataMapping("LogoURL", true)]
        public string LogoURL { get; set; }
        [DataMapping("Code", true)]
        public string Code { get; set; }
        [DataMapping("Version", true)]
        public string Version { get; set; }
        [DataMapping("Created", true)]
        public DateTime Created { get; set; }
        [DataMapping("Updated", true)]
        public DateTime? Updated { get; set; }
        [DataMapping("LoginURL", true)]
        public string LoginURL { get; set; }
        [DataMapping("ActivationURL", true)]
        public string ActivationURL { get; set; }
        [DataMapping("PasswordResetURL", true)]
        public string PasswordResetURL { get; set; }
        [DataMapping("Archived", true)]
        public char Archived { get; set; }

        /// <summary>
        /// An archived product with this key is not returned.
        /// </summary>
        public static Product GetInstance(int primaryKey)
        {
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("Id", primaryKey));
            parameters.Add(new DataParameter("Archived", 'N'));
            return DataLayer.GetDataLayer.GetObject<Product>(parameterList: parameters.ToArray());
        }

        public static Product GetFromCode(string productCode)
        {
            // A blank or whitespace code returns null without querying.
            if (string.IsNullOrWhiteSpace(productCode))
                return null;
            List<DataParameter> parameters = new List<DataParameter>();
            parameters.Add(new DataParameter("Code", productCode));
            parameters.Add(new DataParameter("Archived", 'N'));
            return DataLayer.GetDataLayer.GetObject<Product>(parameterList: parameters.ToArray());
        }

        /// <summary>
        /// criteria goes to the data layer as written, with its named parameters supplied
        /// separately.
        /// </summary>
        public static List<Product> GetList(string criteria, params DataParameter[] parameters)
        {
            return DataLayer.GetDataLayer.GetObjectList<Product>(criteria: criteria, parameterList: parameters);
        }

        public static List<Product> GetListFromProductIds(List<int> productIds)
        {
            // Returning early avoids building an "IN (" clause with no values.
            if (productIds.Count == 0)
                return new List<Product>();
            string criteria = "WHERE Archived = @archived AND Id IN (";
            // Example: ids [3, 7] produce "WHERE Archived = @archived AND Id IN (3, 7)". The last
            // id closes the parenthesis instead of adding a comma.
            for (int i = 0; i < productIds.Count; i++)
            {
                if (i + 1 == productIds.Count)
                    criteria += productIds[i].ToString() + ")";
                else
                    criteria += productIds[i].ToString() + ", ";
            }
            // The parameter is named "archived" in lowercase to match @archived in the criteria.
            return GetList(criteria, new DataParameter("archived", 'N'));
        }
    }
}
