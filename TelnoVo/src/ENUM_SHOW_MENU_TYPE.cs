/*
 * Lists the shell menu kinds, numbered upward from zero.
 */
using Microsoft.Win32;

namespace TelnoVo
{
    public enum ENUM_SHOW_MENU_TYPE : int
    {
        defaultType = 0,
        showLockMenu,
        showDropboxMenu,
        showShareMenu,
        showSearchMenu
    }
}
