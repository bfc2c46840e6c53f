// Stand-in for UnityEngine.Purchasing.Security: Google Play receipts are checked against the given public key (RSA/SHA1 signature, package name); without a key nothing validates.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UnityEngine.Purchasing.Security
{
    public class IAPSecurityException : Exception
    {
        public IAPSecurityException() { }
        public IAPSecurityException(string message) : base(message) { }
    }

    public interface IPurchaseReceipt
    {
        string productID { get; }
        string transactionID { get; }
        DateTime purchaseDate { get; }
    }

    public class GooglePlayReceipt : IPurchaseReceipt
    {
        internal GooglePlayReceipt(string productID, string transactionID, DateTime purchaseDate) { this.productID = productID; this.transactionID = transactionID; this.purchaseDate = purchaseDate; }
        public string productID { get; private set; }
        public string transactionID { get; private set; }
        public DateTime purchaseDate { get; private set; }
    }

    public class CrossPlatformValidator
    {
        readonly byte[] m_GoogleKey;
        readonly string m_BundleId;

        public CrossPlatformValidator(byte[] googlePublicKey, byte[] appleRootCert, string appBundleId)
        {
            m_GoogleKey = googlePublicKey;
            m_BundleId = appBundleId;
        }

        public IPurchaseReceipt[] Validate(string unityIAPReceipt)
        {
            string store, json, signature;
            try
            {
                using (var receipt = JsonDocument.Parse(unityIAPReceipt))
                {
                    store = receipt.RootElement.GetProperty("Store").GetString();
                    using (var payload = JsonDocument.Parse(receipt.RootElement.GetProperty("Payload").GetString()))
                    {
                        json = payload.RootElement.GetProperty("json").GetString();
                        signature = payload.RootElement.GetProperty("signature").GetString();
                    }
                }
            }
            catch (Exception e) when (!(e is IAPSecurityException)) { throw new IAPSecurityException("Invalid receipt data: " + e.Message); }
            if (store != GooglePlay.Name) throw new IAPSecurityException("Store not supported: " + store);
            if (m_GoogleKey == null || m_GoogleKey.Length == 0) throw new IAPSecurityException("No Google Play public key to validate with");

            bool valid;
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportSubjectPublicKeyInfo(m_GoogleKey, out _);
                    valid = rsa.VerifyData(Encoding.UTF8.GetBytes(json), Convert.FromBase64String(signature), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e) { throw new IAPSecurityException("Invalid signature: " + e.Message); }
            if (!valid) throw new IAPSecurityException("Invalid signature");

            using (var purchase = JsonDocument.Parse(json))
            {
                var r = purchase.RootElement;
                if (r.TryGetProperty("packageName", out var package) && package.GetString() != m_BundleId) throw new IAPSecurityException("Invalid bundle id: " + package.GetString());
                long ms = r.TryGetProperty("purchaseTime", out var t) ? t.GetInt64() : 0;
                return new IPurchaseReceipt[]
                {
                    new GooglePlayReceipt(r.GetProperty("productId").GetString(), r.TryGetProperty("orderId", out var o) ? o.GetString() : "", DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime)
                };
            }
        }
    }
}
