/*
 * The parts of a Store SKU's ExtendedJsonData that UwpActivationManager reads: the collection data
 * of the current user's acquisition of that SKU.
 */
using System;
using System.Text.Json;

namespace BriroTix.Managers.ActivationManagers.UwpActivationManager.Models.SkuExtendedJsonData
{
    public class SkuExtendedJsonData
    {
        public SkuData Sku { get; set; }

        public static SkuExtendedJsonData GetFromJson(string json) => JsonSerializer.Deserialize<SkuExtendedJsonData>(json);
    }

    public class SkuData
    {
        public CollectionData CollectionData { get; set; }
    }

    public class CollectionData
    {
        public string productId { get; set; }
        public string skuType { get; set; }
        public string status { get; set; }
        public DateTime acquiredDate { get; set; }
    }
}
