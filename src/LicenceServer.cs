/*
 * Decides whether a licence name is accepted, either by matching a same-day emergency hash locally
 * or by posting the name to a licence server and checking its reply. A reply is accepted only if
 * it carries an expiry date that has not passed and a hash that GenerateLicenceHash rebuilds from
 * that date text and the name. SetName stores the trimmed name in the application settings.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Wintermute.Properties;

namespace Wintermute
{
    static class LicenceServer
    {
        internal static bool GoodLicence = false;

        [SupportedOSPlatform("windows")]
        internal static void SetName(string name)
        {
            Settings.Default.LicenceName = name.Trim();
            Settings.Default.Save();
        }

        [SupportedOSPlatform("windows")]
        internal static bool TestName(string name)
        {
            // The emergency code is the hash of today's short date with "Emergency" in place of a
            // name, so a code made today stops matching once the date changes.
            if (name == GenerateLicenceHash(DateTime.Now.ToShortDateString(), "Emergency"))
            {
                LogChannel.AddSystemLog("Emergency Single Use Licence Validated", 0, "Sys");
                return true;
            }

            LogChannel.AddSystemLog("Server Checking Licence Name: " + name, 0, "Sys");

            Uri url = new Uri("http://licence.example/WM-Licence.php");
            try
            {
                using HttpClient client = new();

                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("id", name)
                });

                // Blocks on .Result until the response body arrives; a failed request throws into
                // the catch below, which logs and returns false.
                string response = client.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
                client.Dispose();

                // The reply must have the form "wm_setlicence:<date>|<hash>", giving exactly two
                // parts at each split; anything else is rejected.
                List<string> s = Utils.DivideCommand(response, ":");
                if (s.Count != 2) { return false; }
                if (s[0] != "wm_setlicence") { return false; }

                List<string> t = Utils.DivideCommand(s[1], "|");
                if (t.Count != 2) { return false; }

                if (!DateTime.TryParse(t[0], out DateTime licenceDate)) { return false; }
                // A licence whose date is earlier than now is refused.
                if (DateTime.Compare(licenceDate, DateTime.Now) < 0) { return false; }

                if (t[1] != GenerateLicenceHash(t[0], name)) { return false; }

                LogChannel.AddSystemLog("Licence Accepted, expires: " + t[0], 0, "Sys");
                return true;
            }

            catch (Exception e)
            {
                LogChannel.AddSystemLog("Error Contacting Licence Server: " + e.Message, 0, "Sys");
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        internal static string GenerateLicenceHash(string TestDate, string TestName)
        {
            string hash;
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(TestDate + "LICENCE_SALT_PLACEHOLDER" + TestName));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                // Each byte becomes two lower-case hex digits, so the SHA-256 digest gives a
                // 64-character string.
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                hash = builder.ToString();
            }
            return hash;
        }
    }
}
