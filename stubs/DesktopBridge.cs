/*
 * Stand-in for the Desktop Bridge helpers package (DesktopBridge.Helpers), which is not served
 * here. The app runs packaged when an AppxManifest.xml lies in its base folder.
 */
using System;
using System.IO;

namespace DesktopBridge
{
    public class Helpers
    {
        public bool IsRunningAsUwp()
        {
            return File.Exists(Path.Combine(AppContext.BaseDirectory, "AppxManifest.xml"));
        }
    }
}
