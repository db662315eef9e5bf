// Stand-in for Chiri's Windows installer: published as the update's installer, it reports the
// arguments it was started with on its console and in setup.log beside itself, and installs nothing.
using System;
using System.IO;

static class Setup
{
    static void Main(string[] args)
    {
        string line = "ChiriSetup " + string.Join(" ", args);
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.log"), line + Environment.NewLine);
    }
}
