using System;
using System.Security.Principal;
using Microsoft.Win32;
using ModernAppService.Loopback;
using LogManagerNameSpace;

namespace ModernAppService.Data
{
    public enum UserKnownFolder
    {
        LocalApplicationData
    }

    public static class UserFolder
    {
        private const string ShellFoldersKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
        private const string LocalAppDataValue = "Local AppData";

        /// <summary>
        /// The folder as the registry records it: of the current user, or (consoleUser) of the user logged on at the console.
        /// Null when the key, value or user can't be found.
        /// </summary>
        public static string GetUserFolderPath(UserKnownFolder folder, bool consoleUser)
        {
            string path = null;
            try
            {
                RegistryKey root = Registry.CurrentUser;
                if (consoleUser)
                {
                    NTAccount account = new NTAccount(PackageWatcher.Instance.GetUserName());
                    root = Registry.Users.OpenSubKey(account.Translate(typeof(SecurityIdentifier)).Value);
                }

                using (RegistryKey key = root == null ? null : root.OpenSubKey(ShellFoldersKey))
                {
                    path = key == null ? null : key.GetValue(LocalAppDataValue) as string;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("UserFolder - GetUserFolderPath - ex = " + ex.Message);
            }

            return path;
        }
    }
}
