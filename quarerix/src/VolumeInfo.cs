using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The licence chain's log and this machine's id. ndn and Report write to the add-in log; fuu
/// gives the machine code that a licence token is bound to (SessionValidator) and that the
/// activation window shows: a hash of the serial number of the volume that holds the path (the
/// system volume when no path is given). Where the volume serial cannot be read (Mono on Linux),
/// the system's machine-id file stands in for it.
/// </summary>
internal static class VolumeInfo
{
    internal static void ndn(string message)
    {
        LogWriter.WriteLog(message);
    }

    internal static void Report(string message)
    {
        LogWriter.WriteLog(message);
    }

    internal static ConfigEntry fuu(string path)
    {
        string root = null;
        try
        {
            root = Path.GetPathRoot(string.IsNullOrEmpty(path) ? Environment.SystemDirectory : Path.GetFullPath(path));
        }
        catch
        {
        }
        if (string.IsNullOrEmpty(root))
        {
            root = Path.GetPathRoot(Environment.CurrentDirectory);
        }

        string serial = ReadVolumeSerial(root);
        Dictionary<string, string> values = new Dictionary<string, string>
        {
            { "volume", root },
            { "source", serial != null ? "volume" : "machine-id" }
        };
        if (serial == null)
        {
            serial = ReadMachineIdFile() ?? Environment.MachineName;
        }

        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(serial));
            StringBuilder code = new StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                code.Append(hash[i].ToString("X2"));
            }
            return new ConfigEntry(code.ToString(), values);
        }
    }

    private static string ReadVolumeSerial(string root)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            return null;
        }
        try
        {
            if (GetVolumeInformation(root, null, 0, out uint serial, out _, out _, null, 0))
            {
                return serial.ToString("X8");
            }
        }
        catch
        {
        }
        return null;
    }

    private static string ReadMachineIdFile()
    {
        foreach (string file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(file))
                {
                    string text = File.ReadAllText(file).Trim();
                    if (text.Length > 0)
                    {
                        return text;
                    }
                }
            }
            catch
            {
            }
        }
        return null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder fileSystemNameBuffer, int fileSystemNameSize);
}
