/*
 * Hashes the machine name, user name and OS description, joined with '|', using SHA-256, and keeps
 * the first 16 upper-case hex digits as four dash-separated groups of four. An OS description that
 * changes between runs therefore gives a different code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RhinoLbmPlugin.Licensing
{
    // MachineCodeProvider derives a stable code for this machine and user.
    public sealed class MachineCodeProvider
    {
        public string GetMachineCode()
        {
            var source = string.Join("|", Environment.MachineName, Environment.UserName, RuntimeInformation.OSDescription);
            var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
            return string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
        }
    }
}
