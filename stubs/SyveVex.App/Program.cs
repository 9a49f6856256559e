// Stand-in for SyveVex.App.exe, the desktop app, which is not in this repository:
// it only reports where the portable launcher started it.
using System;

internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("SyveVex.App started in " + Environment.CurrentDirectory);
    }
}
