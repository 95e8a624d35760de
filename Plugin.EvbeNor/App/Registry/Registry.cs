/*
 * Reads and writes named values under one fixed subkey of HKEY_LOCAL_MACHINE. Reads fall back to
 * the supplied default when the subkey or the value is missing. Writes create the subkey if it
 * does not exist. Both directions open and dispose the keys on every call, so no handle is kept
 * between calls.
 */
using Microsoft.Win32;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Registry
{
    public class Registry : IRegistry
    {
        private const string RegistryVersionControlPath = @"SOFTWARE\IikoPluginUpdater";

        public Registry()
        {
        }

        public string ReadRegistryValue(string key, string value)
        {
            // The string overload passes its default as object and casts the result back. A stored
            // value of another type, such as a DWORD, therefore comes back as null.
            return ReadRegistryValue(key, (object) value) as string;
        }

        public object ReadRegistryValue(string key, object value)
        {
            object result = null;
            using (Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine)
            {
                using (Microsoft.Win32.RegistryKey registryKey =
                       localMachine.OpenSubKey(RegistryVersionControlPath))
                {
                    // When the subkey does not exist, OpenSubKey returns null and the result is
                    // the default. When the value is missing, GetValue itself returns the default.
                    result = registryKey?.GetValue(key, value) ?? value;
                    registryKey?.Flush();
                }

                localMachine.Flush();
            }

            return result;
        }

        public void WriteRegistryValue(string key, string value)
        {
            WriteRegistryValue(key, value, RegistryValueKind.String);
        }

        /// <summary>
        /// SetValue throws ArgumentException when value does not match kind, for example a
        /// non-string with RegistryValueKind.String.
        /// </summary>
        public void WriteRegistryValue(string key, object value, RegistryValueKind kind)
        {
            using (Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine)
            {
                using (Microsoft.Win32.RegistryKey registryKey =
                       localMachine.CreateSubKey(RegistryVersionControlPath))
                {
                    registryKey.SetValue(key, value, kind);
                    registryKey.Flush();
                }

                localMachine.Flush();
            }
        }
    }
}
