/*
 * Assigns Windows releases explicit integers that do not follow declaration order, such as WinNT4
 * at 401 and Win95 at 95.
 */
using Microsoft.Win32;
namespace AlbeLix.Windows
{
    public enum WindowsVersion
    {
        unknownVersion = 0,
        Win98 = 1,
        WinME = 2,
        Win2000 = 3,
        WinNT = 4,
        WinServer2003 = 5,
        WinXP = 6,
        WinVista = 7,
        Win7 = 8,
        Win8 = 9,
        Win81 = 10,
        WinServer2008 = 111,
        /// <summary>
        /// Win10 is 11 in AlbeLix.WindowsVersion, so casting between the two enums does not keep
        /// members matched.
        /// </summary>
        Win10 = 1000,
        WinServer1012 = 1001,
        WinNT4 = 401,
        WinNT4Server = 402,
        Win95 = 95,
        WinServer2012 = 96
    }
}
