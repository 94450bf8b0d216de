/*
 * Reads the product root directory from a fixed key under LocalMachine, returning null when the
 * key is absent or the value cannot be read as a string.
 */
using System;
using psabackupcommon.Info;
using System.Xml.Serialization;
using psabackupcommon.Logger;

namespace CyteVo
{
    public static class PsaUtils
    {
        public static string getPSAInstallDir()
        {
            using (Microsoft.Win32.RegistryKey configKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZALNOTOR\PSA Config\Config"))
            {
                if (configKey == null)
                {
                    return null;
                }
                try
                {
                    // A missing value yields null here, while a non-string value fails the cast
                    // and is caught below.
                    return (string)configKey.GetValue("PRODUCT_ROOT_D");
                }
                catch (Exception)
                {
                    return null ;
                }
            }
        }
    }
}
