/*
 * Pairs a key string with the EncKeyType that EncKeys.AddKey switches on.
 */
namespace TALRORO.APILibrary.MOD
{
    public class EncKey
    {
        public string key { get; set; }
        public EncKeyType KeyType { get; set; }
    }
}
