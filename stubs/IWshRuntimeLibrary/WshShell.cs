// Stand-in for the Windows Script Host object model (the COM library IWshRuntimeLibrary),
// which only Windows has. It keeps the members RenneDor calls; Save writes a plain text
// file at the shortcut's path naming its target, arguments, hotkey and description.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Arguments { get; set; }
        string Description { get; set; }
        string Hotkey { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string _path;

            public WshShortcut(string path)
            {
                this._path = path;
            }

            public string Arguments { get; set; } = "";
            public string Description { get; set; } = "";
            public string Hotkey { get; set; } = "";
            public string TargetPath { get; set; } = "";

            public void Save()
            {
                File.WriteAllLines(this._path, new[]
                {
                    "Target=" + this.TargetPath,
                    "Arguments=" + this.Arguments,
                    "Hotkey=" + this.Hotkey,
                    "Description=" + this.Description
                });
            }
        }
    }
}
