/*
 * Holds a catalog of products, each describing one downloadable installer, and finds entries by
 * key alone or by Guid plus key; every lookup returns the first match or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UpdateInstaller
{
    public class ProductInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public string Key { get; set; }
        public string Date { get; set; }
        public string Crc { get; set; }
        public int Size { get; set; }
    }

    public class UpdateInfo
    {
        #region private
        private List<ProductInfo> _products = new List<ProductInfo>();
        #endregion

        public List<ProductInfo> Products
        {
            get
            {
                return _products;
            }
            set
            {
                _products = value;
            }
        }

        public ProductInfo GetProduct(string key)
        {
            return Products.FirstOrDefault(p => p.Key == key);
        }

        public ProductInfo GetProduct(string id, string key)
        {
            // Guid.Parse runs inside the predicate for each product checked, so a malformed id
            // throws FormatException once the list has any product, while an empty list just
            // returns null.
            return Products.FirstOrDefault(p => p.Id == Guid.Parse(id) && 
                p.Key == key);
        }

        public ProductInfo GetProduct(Guid id, string key)
        {
            return Products.FirstOrDefault(p => p.Id == id &&
               p.Key == key);
        }
    }
}
