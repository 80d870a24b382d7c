// Stand-in for bizgismap_cs.exe, the X-Ray Map program, which is not part of this project.
// It prints the folder it runs in and each argument it got, so a run shows what the launcher handed on.
using System;
using System.IO;

internal static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("bizgismap_cs in " + Directory.GetCurrentDirectory() + ":" +
            string.Concat(Array.ConvertAll(args, arg => " [" + arg + "]")));
    }
}
