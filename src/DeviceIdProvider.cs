/*
 * A stable id for this device and user: a hash of the machine id (or the engine's device
 * identifier where the machine has none) and the user name, the same on every run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public static class DeviceIdProvider
{
    private const string MACHINE_ID_FILE = "/etc/machine-id";

    public static string GetDeviceId()
    {
        string machineId = File.Exists(MACHINE_ID_FILE) ? File.ReadAllText(MACHINE_ID_FILE).Trim() : SystemInfo.deviceUniqueIdentifier;
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(machineId + "/" + Environment.UserName));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
