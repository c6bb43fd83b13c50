/*
 * Numbers Windows releases consecutively from 0 to 11 and defines a two-member bitness enum, with
 * x32bit at 0 and x64bit at 1.
 */
namespace AlbeLix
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
        Win10 = 11
    }
    public enum WindowsVersionBitness
    {
        x32bit,
        x64bit
    }
}
