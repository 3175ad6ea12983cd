/*
 * Holds one note as a plain property bag: its text, string-typed created, updated and reminder
 * times, a notified flag, and a customer id linking it to a customer.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.IO.IsolatedStorage;

using System.Windows.Forms;

// Not veri sınıfı.

public class Note
{
    public string id { get; set; }
    public string text { get; set; }
    public string created { get; set; }
    public string updated { get; set; }
    public string remindAt { get; set; }
    public bool notified { get; set; }
    public string customerId { get; set; }
}
