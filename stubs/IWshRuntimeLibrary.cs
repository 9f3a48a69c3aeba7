// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which no package
// registry serves. It holds only what DataModelService.CreateFavoritesShortcut uses; its
// shortcut is a plain file at the shortcut path that names the target, not a shell link.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShell
    {
        object CreateShortcut(string pathLink);
    }

    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShellClass : IWshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string pathLink;

            public WshShortcut(string pathLink)
            {
                this.pathLink = pathLink;
            }

            public string TargetPath { get; set; }

            public void Save()
            {
                File.WriteAllText(pathLink, TargetPath);
            }
        }
    }
}
