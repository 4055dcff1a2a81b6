/*
 * Tells apart the two activator kinds, Adobe and Office.
 */
namespace TALRORO.DriveMapping.Code.ActivatorClass
{
    public enum EnumActivatorType
    {
        Enum_Adobe_Type,
        Enum_Office_Type
    }
}
