/*
 * Registry helpers that open keys in the registry view matching the OS bitness, so a 32-bit
 * process on a 64-bit OS still reads the 64-bit view. isInstallSuccess uses the current-user
 * lookup to test for a shell-folder registration.
 */
using com.zalsalio.kabala.commons;
using Microsoft.Win32;
using System;

namespace kabaladriver
{
    class KCloudFileProgram
    {
        /// <summary>
        /// Opens the subkey under HKEY_CURRENT_USER with write access; the result is null when the
        /// key does not exist.
        /// </summary>
        public static RegistryKey GetCUserRegistryKey(string keyPath)
        {
            RegistryKey registryKey;
            RegistryView registryView = RegistryView.Registry32;
            if (Environment.Is64BitOperatingSystem)
            {
                registryView = RegistryView.Registry64;
            }
            registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
            return registryKey.OpenSubKey(keyPath, true);
        }

        /// <summary>
        /// A missing key gives false, but a registry exception is logged and yields true.
        /// </summary>
        public static bool isInstallSuccess()
        {
            string path = "SOFTWARE\\Classes\\CLSID\\{C63D34F3-5007-4C6C-B72C-8F4ECFFE12BD}\\ShellFolder";
            try
            {
                RegistryKey key = GetCUserRegistryKey(path);
                return key != null;
            }
            catch (System.Exception ex)
            {
                KLogs.error(ex);
            }
            //放宽判定条件
            return true;
        }

        /// <summary>
        /// Opens HKEY_CLASSES_ROOT read-only; a null or empty path returns the root key itself.
        /// </summary>
        public static RegistryKey GetRegistryKey(string keyPath)
        {
            RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (!string.IsNullOrEmpty(keyPath))
                return root.OpenSubKey(keyPath);
            return root;
        }

        /// <summary>
        /// Returns "" both when the key is missing and when the value is absent; otherwise it
        /// returns the value's ToString.
        /// </summary>
        public static string GetRegistryValue(string keyPath, string keyName)
        {
            RegistryKey key = GetRegistryKey(keyPath);
            if (key == null)
                return "";
            object value = key.GetValue(keyName);
            if (value == null)
                return "";
            return value.ToString();
        }
    }
}
