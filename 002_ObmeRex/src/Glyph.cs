/*
 * Holds named icon-font code points and picks the font family used to render them, deciding once
 * and caching the answer in fam.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Duyarlı simgeler için Segoe MDL2 Assets.</summary>
internal static class Glyph
{
    public const string People = "\uE716";
    public const string Phone = "\uE717";
    public const string Bell = "\uEA8F";
    public const string Health = "\uE95E";
    public const string Package = "\uE7B8";
    public const string Chat = "\uE8BD";
    public const string Doc = "\uE8A5";
    public const string Sliders = "\uE9E9";
    public const string Add = "\uE710";
    public const string More = "\uE712";
    public const string Search = "\uE721";
    public const string Up = "\uE74A";
    public const string Down = "\uE74B";
    public const string Calendar = "\uE787";
    public const string Print = "\uE749";
    public const string Edit = "\uE70F";
    public const string Wallet = "\uE8C7";
    public const string Clock = "\uE823";
    public const string History = "\uE81C";
    public const string Chevron = "\uE76C";
    public const string Contact = "\uE77B";
    public const string Check = "\uE73E";
    public const string Warn = "\uE7BA";

    static string fam;
    public static string Family
    {
        get
        {
            // After the first read the cached name is returned, so the probe font is created at
            // most once per process.
            if (fam != null) return fam;
            fam = "Segoe MDL2 Assets";
            try
            {
                // When a requested family is missing, Font substitutes another one, so comparing
                // Name shows whether the newer family is installed; any exception leaves the MDL2
                // default in place.
                using (var f = new Font("Segoe Fluent Icons", 10f))
                    if (f.Name == "Segoe Fluent Icons") fam = "Segoe Fluent Icons";
            }
            catch { }
            return fam;
        }
    }
}
