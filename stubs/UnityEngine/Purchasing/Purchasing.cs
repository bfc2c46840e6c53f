// Stand-in for UnityEngine.Purchasing (Unity IAP): the store holds the configured products without prices; a purchase is not paid unless a test pays it (UnityPurchasing.TestPayNextPurchase).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable = 0, NonConsumable = 1 }
    public enum InitializationFailureReason { }
    public enum PurchaseFailureReason { ProductUnavailable = 2, UserCancelled = 4 }
    public enum PurchaseProcessingResult { Pending = 1 }

    public interface IPurchasingModule { }
    public interface IExtensionProvider { }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IStoreListener
    {
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
    }

    public static class GooglePlay { public const string Name = "GooglePlay"; }
    public static class WinRT { public const string Name = "WinRT"; }

    public class StandardPurchasingModule : IPurchasingModule
    {
        static readonly StandardPurchasingModule s_Instance = new StandardPurchasingModule();
        public static StandardPurchasingModule Instance() { return s_Instance; }
    }

    public class IDs : IEnumerable<KeyValuePair<string, string>>
    {
        readonly Dictionary<string, string> m_Ids = new Dictionary<string, string>();
        public void Add(string id, params string[] stores) { foreach (var s in stores) m_Ids[s] = id; }
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return m_Ids.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ProductDefinition
    {
        internal ProductDefinition(string id, ProductType type) { this.id = id; this.type = type; }
        public string id { get; private set; }
        public ProductType type { get; private set; }
    }

    public class ProductMetadata
    {
        public string localizedPriceString { get; } = "";
        public string isoCurrencyCode { get; } = "";
        public decimal localizedPrice { get; }
    }

    public class Product
    {
        internal Product(ProductDefinition definition) { this.definition = definition; }
        public ProductDefinition definition { get; private set; }
        public ProductMetadata metadata { get; } = new ProductMetadata();
        public string receipt { get; internal set; }
    }

    public class ProductCollection
    {
        readonly List<Product> m_Products;
        internal ProductCollection(List<Product> products) { m_Products = products; }
        public Product WithID(string id) { return m_Products.FirstOrDefault(p => p.definition.id == id); }
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product purchasedProduct) { this.purchasedProduct = purchasedProduct; }
        public Product purchasedProduct { get; private set; }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> m_Products = new List<ProductDefinition>();
        ConfigurationBuilder() { }

        public static ConfigurationBuilder Instance(IPurchasingModule first) { return new ConfigurationBuilder(); }

        /// <summary>
        /// The store IDs are ignored here; Unity uses them as each store's product ID.
        /// </summary>
        public ConfigurationBuilder AddProduct(string id, ProductType type, IDs storeIDs)
        {
            m_Products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public static class UnityPurchasing
    {
        static readonly Queue<string> s_PaidReceipts = new Queue<string>();

        // Answers OnInitialized on a later frame with the configured products (the stand-in's store is Google Play).
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var controller = new StoreController(listener, builder.m_Products.Select(d => new Product(d)).ToList());
            EngineLoop.Post(() => listener.OnInitialized(controller, controller));
        }

        // Stand-in API for tests only: the next purchase is paid and delivered with this receipt.
        public static void TestPayNextPurchase(string receipt) { s_PaidReceipts.Enqueue(receipt); }

        internal static void Reset() { s_PaidReceipts.Clear(); }

        sealed class StoreController : IStoreController, IExtensionProvider
        {
            readonly IStoreListener m_Listener;
            public ProductCollection products { get; private set; }
            public StoreController(IStoreListener listener, List<Product> list) { m_Listener = listener; products = new ProductCollection(list); }

            public void InitiatePurchase(string productId)
            {
                var p = products.WithID(productId);
                if (p == null) { EngineLoop.Post(() => m_Listener.OnPurchaseFailed(null, PurchaseFailureReason.ProductUnavailable)); return; }
                if (s_PaidReceipts.Count == 0) { EngineLoop.Post(() => m_Listener.OnPurchaseFailed(p, PurchaseFailureReason.UserCancelled)); return; }
                string receipt = s_PaidReceipts.Dequeue();
                EngineLoop.Post(() =>
                {
                    p.receipt = receipt;
                    // The returned result is ignored here; in Unity, Pending leaves the purchase
                    // unfinished until it is confirmed.
                    m_Listener.ProcessPurchase(new PurchaseEventArgs(p));
                });
            }

            /// <summary>
            /// Does nothing here; in Unity it completes the pending transaction with the store.
            /// </summary>
            public void ConfirmPendingPurchase(Product product) { }
        }
    }
}
