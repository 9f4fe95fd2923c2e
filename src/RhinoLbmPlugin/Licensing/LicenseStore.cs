using System;
using System.IO;
using System.Text.Json;

namespace RhinoLbmPlugin.Licensing
{
    // LicenseStore keeps the local license state as JSON under the user's application-data folder.
    public sealed class LicenseStore
    {
        public string GetLicenseFilePath()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            return Path.Combine(root, "FastWind", "license.json");
        }

        public LicenseState? Load()
        {
            try
            {
                var path = GetLicenseFilePath();
                return File.Exists(path) ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path)) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }

        public bool Save(LicenseState state)
        {
            try
            {
                var path = GetLicenseFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
