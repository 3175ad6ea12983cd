/*
 * Exception whose message joins a reason and a detail, keeping the reason readable.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;

class BagHata : Exception
{
    public string Neden { get; private set; }
    public BagHata(string neden, string ayrinti) : base(neden + ": " + ayrinti) { Neden = neden; }
}
