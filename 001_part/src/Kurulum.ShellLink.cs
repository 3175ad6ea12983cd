using System.Runtime.InteropServices;

partial class Kurulum
{
    // Windows kabuğunun kısayol nesnesi (ShellLink); IShellLinkW ve IPersistFile onun üzerinden çağrılır.
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLinkObj { }
}
