using System;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;


static partial class Medula {
    delegate bool EnumProc(IntPtr h, IntPtr l);

    /// <summary>
    /// Sequential layout keeps fields in declared order for native interop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int L, T, R, B; }
}
