// Stand-in for UnityEngine.Purchasing.Security: the receipt's format and store are read; no store key exists here, so nothing validates.
using System;
using System.Text.Json;

namespace UnityEngine.Purchasing.Security
{
    public class IAPSecurityException : Exception
    {
        public IAPSecurityException(string message) : base(message) { }
    }

    public interface IPurchaseReceipt
    {
        string productID { get; }
    }

    public class CrossPlatformValidator
    {
        public CrossPlatformValidator(byte[] googlePublicKey, byte[] appleRootCert, string appBundleId) { }

        /// <summary>
        /// Always throws here, even for a well-formed Google Play receipt; Unity returns the
        /// receipt's purchases.
        /// </summary>
        public IPurchaseReceipt[] Validate(string unityIAPReceipt)
        {
            string store;
            try
            {
                using (var receipt = JsonDocument.Parse(unityIAPReceipt))
                {
                    store = receipt.RootElement.GetProperty("Store").GetString();
                    using (var payload = JsonDocument.Parse(receipt.RootElement.GetProperty("Payload").GetString()))
                    {
                        payload.RootElement.GetProperty("json").GetString();
                        payload.RootElement.GetProperty("signature").GetString();
                    }
                }
            }
            catch (Exception e) { throw new IAPSecurityException("Invalid receipt data: " + e.Message); }
            if (store != GooglePlay.Name) throw new IAPSecurityException("Store not supported: " + store);
            throw new IAPSecurityException("No Google Play public key to validate with");
        }
    }
}
