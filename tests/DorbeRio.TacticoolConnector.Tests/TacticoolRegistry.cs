/*
 * Prepares the game's key under the current user's hive for the RegistryReader tests. The
 * constructor clears any leftover tree and recreates the key, and Account builds one account's
 * JSON fields. Write and WriteText store values as NUL-terminated UTF-8 binary data, and Dispose
 * closes the handle before deleting the tree.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DorbeRio.TacticoolConnector.Tests
{
    /// <summary>
    /// Writes the game's Registry key in the current user's store and removes it on Dispose.
    /// </summary>
    internal sealed class TacticoolRegistry : IDisposable
    {
        private const string KeyPath = @"Software\Panzerdog\Tacticool";
        private readonly RegistryKey key;

        public TacticoolRegistry()
        {
            // Deleting first means each test starts from an empty key, whatever an earlier run
            // left behind.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            key = Registry.CurrentUser.CreateSubKey(KeyPath);
        }

        public static Dictionary<string, object> Account(string name, string lastLogin)
        {
            // These totals feed the expected numbers in RegistryReaderTests: 10 matches, 50 kills,
            // 4 wins, 900 experience, and three weapon entries with kills 40, 5 and 7 and deaths
            // 3, 2 and 1.
            return new Dictionary<string, object>
            {
                { "_name", name }, { "_publicId", "ab12" }, { "_countryCode", "de" }, { "_lastLoginDate", lastLogin },
                { "_matchesCount", 10 }, { "_totalKills", 50 }, { "_winsCount", 4 }, { "_experience", 900 },
                { "_vehicleKills", 1 }, { "_explosiveKills", 2 }, { "_physicsKills", 0 }, { "_meleeKills", 3 },
                { "_weaponStats", new object[] { Weapon(2, 40, 3), Weapon(13, 5, 2), Weapon(3, 7, 1) } }
            };
        }

        public void Write(string valueName, Dictionary<string, object> account)
        {
            // The game stores each account as NUL-terminated UTF-8 JSON in a binary value.
            key.SetValue(valueName, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(account) + "\0"), RegistryValueKind.Binary);
        }

        /// <summary>
        /// Lets tests store text that is no account JSON, such as a bare delay code or broken JSON.
        /// </summary>
        public void WriteText(string valueName, string text)
        {
            key.SetValue(valueName, Encoding.UTF8.GetBytes(text + "\0"), RegistryValueKind.Binary);
        }

        public static void Remove()
        {
            // false makes a missing key no error, so Remove can run before any key exists.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        }

        public void Dispose()
        {
            key.Dispose();
            Remove();
        }

        private static Dictionary<string, object> Weapon(int id, int kills, int deaths)
        {
            // Each weapon entry nests its class id under weaponClass._value, beside its kills and
            // deaths.
            return new Dictionary<string, object> { { "weaponClass", new Dictionary<string, object> { { "_value", id } } }, { "kills", kills }, { "deaths", deaths } };
        }
    }
}
