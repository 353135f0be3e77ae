/*
 * Checks a product key against this machine and a given hash. The key decodes into nested byte
 * pairs that carry a hash, an expiry time and a signature. Check returns true only if the carried
 * hash equals pdesHash, the expiry is not past, and ProductId.DSAVerify accepts the signature over
 * the fingerprint, the expiry bytes and the hash under PublicApiKey.Key. The fingerprint is read
 * once in the static constructor, and any exception during checking gives false.
 * ProductCheckCloneOne repeats the same logic with its own ID.
 */
using System;

namespace Classification
{
    internal static class ProductCheck
    {
        /// <summary>
        /// If the fingerprint cannot be read, the exception is swallowed and ID stays null.
        /// </summary>
        static ProductCheck()
        {
            try
            {
                ID = System.Text.Encoding.UTF8.GetBytes(Security.FingerPrint.Value());
            }
            catch { }
        }

        public static byte[] ID { get; set; }

        public static bool Check(string productKey, byte[] pdesHash)
        {

            try
            {
                if (string.IsNullOrEmpty(productKey)) return false;
                if (ProductId.DSAVerify == null) return false;

                // The surrounding catch turns malformed input into false, for example a key that
                // is not valid base64 or a pair that cannot be parsed.
                return Check(productKey, ID, pdesHash);
            }
            catch { return false; }
        }

        /// <summary>
        /// Outer pair: Item1 is the inner pair and Item2 is the hash. Inner pair: Item1 is the
        /// signature and Item2 holds the expiry as Int64 ticks. The signed message is fingerprint +
        /// expiry bytes, then + hash, built in that order.
        /// </summary>
        private static bool Check(string key, byte[] hwId, byte[] pdesHash)
        {
            var source = Convert.FromBase64String(key);
            var pair = Security.ByteTuple.Parse(source);
            if (!Security.ByteTuple.ArrayEquals(pdesHash, pair.Item2)) { return false; }
            var innerPair = Security.ByteTuple.Parse(pair.Item1);
            var expires = new DateTime(BitConverter.ToInt64(innerPair.Item2, 0));
            // The expiry is compared against local time from DateTime.Now.
            if (expires < DateTime.Now) { return false; }
            var message = Security.ByteTuple.Combine(Security.ByteTuple.Combine(hwId, innerPair.Item2), pdesHash);
            if (!(ProductId.DSAVerify.VerifyData(PublicApiKey.Key, message, innerPair.Item1))) { return false; }
            return true;
        }
    }


    internal static class ProductCheckCloneOne
    {
        static ProductCheckCloneOne()
        {
            try
            {
                ID = System.Text.Encoding.UTF8.GetBytes(Security.FingerPrint.Value());
            }
            catch { }

        }

        public static byte[] ID { get; set; }

        public static bool Check(string productKey, byte[] pdesHash)
        {

            try
            {
                if (string.IsNullOrEmpty(productKey)) return false;
                if (ProductId.DSAVerify == null) return false;

                return Check(productKey, ID, pdesHash);
            }
            catch { return false; }
        }

        private static bool Check(string key, byte[] hwId, byte[] pdesHash)
        {
            var source = Convert.FromBase64String(key);
            var pair = Security.ByteTuple.Parse(source);
            if (!Security.ByteTuple.ArrayEquals(pdesHash, pair.Item2)) { return false; }
            var innerPair = Security.ByteTuple.Parse(pair.Item1);
            var expires = new DateTime(BitConverter.ToInt64(innerPair.Item2, 0));
            if (expires < DateTime.Now) { return false; }
            var message = Security.ByteTuple.Combine(Security.ByteTuple.Combine(hwId, innerPair.Item2), pdesHash);
            if (!(ProductId.DSAVerify.VerifyData(PublicApiKey.Key, message, innerPair.Item1))) { return false; }
            return true;
        }
    }

    /// <summary>
    /// The key bytes are decoded once from the embedded base64. If decoding fails, Key stays null.
    /// </summary>
    public static class PublicApiKey
    {
        static PublicApiKey()
        {
            try
            {
                Key = Convert.FromBase64String(@"MIGbMBAGByqGSM49AgEGBSuBBAAjA4GGAAQBiQM5FCVzvILxM8CxuVt8pT0pU74omz3rLXZX9KxC8NWHAVzAGNeADslVG73l7H9tygqoYD14akiCkseqmINi7sIBv/11hm6VCkDR+8OtjfmMxFUSguUw3dSnaefcZm2MKl/1bDE7jEzkm7tb2XFo/xamRwFuZyVXTazWXdQHf0POpqs=");
            }
            catch { }
        }

        public static byte[] Key { get; }
    }

    /// <summary>
    /// Static slots that the host fills. Check cannot pass until DSAVerify is set.
    /// </summary>
    public static class ProductId
    {
        public static IDSAVerify DSAVerify { get; set; }
        public static string Value { get; set; }

        public static byte[] PdesHash { get; set; }
    }
}
