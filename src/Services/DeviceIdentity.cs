/*
 * Provides a device ID stored in a text file under local application data and created on first
 * use, plus a label built from the machine name and OS description.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MidaLix.Services
{
    public static class DeviceIdentity
    {
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MidaLix", "device_id.txt");

        public static string GetOrCreateDeviceId()
        {
            try
            {
                if (File.Exists(StorePath))
                {
                    var existing = File.ReadAllText(StorePath).Trim();
                    // An empty or whitespace-only file counts as missing, and a new ID overwrites
                    // it.
                    if (!string.IsNullOrEmpty(existing)) return existing;
                }
                var id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                File.WriteAllText(StorePath, id);
                return id;
            }
            catch
            {
                // Any I/O failure returns a fresh ID that is not saved, so each call gives a
                // different value until storage works.
                return Guid.NewGuid().ToString("N");
            }
        }

        public static string GetDeviceInfoString()
        {
            var os = RuntimeInformation.OSDescription;
            var machine = Environment.MachineName;
            return "Windows Hub | " + machine + " | " + os;
        }
    }
}
