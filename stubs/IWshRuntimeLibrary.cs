// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which no package
// registry serves. It holds only what DataModelService.CreateFavoritesShortcut uses; its
// shortcut is saved through the Windows Script Host's own COM object ("WScript.Shell"),
// late-bound, which writes a real shell link.
using System;
using System.Reflection;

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
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(shellType);
                object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { pathLink });
                link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { TargetPath });
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
        }
    }
}
