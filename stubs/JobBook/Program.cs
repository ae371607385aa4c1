// Stand-in for the Job Book application that RenneDor installs and starts.
// When started it appends its version (from version.txt beside it) and its
// arguments to started.txt beside itself, so a run can be seen and checked.
using System;
using System.IO;

namespace JobBook
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var version = File.ReadAllText(Path.Combine(folder, "version.txt")).Trim();
            File.AppendAllText(Path.Combine(folder, "started.txt"), version + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
