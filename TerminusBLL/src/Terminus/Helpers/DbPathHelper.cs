/*
 * Resolves the DB_NAME setting into a full path under the application's base directory.
 */
using System;
using System.IO;

namespace Terminus.Helpers
{
    public static class DbPathHelper
    {
        public static string GetDbPath()
        {
            // If DB_NAME is already a rooted path, Path.Combine returns it unchanged and ignores
            // BaseDirectory.
            string path = Path.Combine(AppContext.BaseDirectory, Settings.Settings.GlobalSettings.Instance.DB_NAME);
            return path;
        }
    }
}
