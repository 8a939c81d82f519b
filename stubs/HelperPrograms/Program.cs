// Stand-in for the helper programs that are not in this code (kabalabrowser.exe,
// kabalaexplorer.exe, kabaladiff.exe): it appends the name it was started under and its
// arguments, one per line after a tab, to helper-programs.log beside it, and ends.
using System;
using System.IO;
using System.Reflection;

namespace HelperPrograms
{
    static class Program
    {
        static void Main(string[] args)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string log = Path.Combine(Path.GetDirectoryName(exe), "helper-programs.log");
            File.AppendAllText(log, Path.GetFileName(exe) + "\t" + string.Join("\t", args) + Environment.NewLine);
        }
    }
}
