/*
 * Shared string constants: cache keys, including the current-screen key written on every screen
 * change, key prefixes for basket category and product fingerprints, and a product article value.
 */
namespace Plugin;

public static class Constants
{
    public const string CommentProductArtickle = "13579024680135790123";
    public const string SailPlayToIikoOrderItemDictionaryKey = "SailPlayToIikoOrderItemDictionary";
    public const string IikoCurrentScreenKey = "current-iiko-screen";
    public const string BrandKey = "brand-key";
    public const string SailPlayBasketCategoryFingerprintKeyPrefix = "sp-bs-cat-sig:";
    public const string SailPlayBasketProductFingerprintKeyPrefix = "sp-bs-prd-sig:";
}
