/*
 * Enum with two values, MainEncKey (0) then History (1).
 */
namespace TALRORO.APILibrary.MOD
{
    public enum EncKeyType
    {
        MainEncKey,
        History
    }
}
