/*
 * Checks that Settings values survive a simulated restart of the game, and that
 * OldSettingsImporter reads a plist XML document into Settings. After a Restart, every value is
 * read back through a fresh Settings instance, which shows it was stored and not merely held in
 * memory. The import is also run under a comma-decimal culture to show that reals parse the same
 * there.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CarGame.Settings;
using UnityEngine;
using Xunit;

namespace CarGame.Tests
{
    public class SettingsTests : EngineTest
    {
        /// <summary>Makes PlayerPrefs read its file again, as a new run of the game would.</summary>
        private void Restart()
        {
            // Pointing persistentDataPath elsewhere and back around a PlayerPrefs call forces it
            // off its current file, so the next access loads DataPath again.
            Application.persistentDataPath = Path.Combine(DataPath, "elsewhere");
            // This call is made only for its effect on the loaded file. The key and the result are
            // not used.
            PlayerPrefs.HasKey("x");
            Application.persistentDataPath = DataPath;
        }

        [Fact]
        public void SettingsAreKeptAcrossRuns()
        {
            var settings = new Settings.Settings();
            // The tab character checks that a control character survives being stored and read
            // back.
            settings.Username = "player\t42";
            settings.ExperiencePoints = 8299;
            settings.FuelLevel = 0.25f;
            settings.LobbyServers = new List<LobbyServer> { new LobbyServer { Hostname = "localhost", Latency = 0.012f } };
            settings.SetSelectedWheelForCar("car_tierra_01", "com.brinerex.cargame.wheels.nova");

            Restart();
            var again = new Settings.Settings();

            Assert.Equal("player\t42", again.Username);
            Assert.Equal(8299, again.ExperiencePoints);
            Assert.Equal(0.25f, again.FuelLevel);
            Assert.Equal("localhost", again.LobbyServers.Single().Hostname);
            Assert.Equal(0.012f, again.LobbyServers.Single().Latency);
            Assert.Equal("com.brinerex.cargame.wheels.nova", again.GetSelectedWheelForCar("car_tierra_01"));
            // Email was never set, and it is expected back as an empty string rather than null.
            Assert.Equal("", again.Email);
        }

        [Fact]
        public void OldPlistSettingsAreImported()
        {
            // The plist mixes string, integer, real, boolean, date, array and dict values. Email
            // is an empty <string/>, and SomethingNew is an unknown key that the import must pass
            // over without failing. The wheel map is keyed by the full car product id.
            const string plist = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict>
  <key>username</key><string>oldtimer</string>
  <key>email</key><string/>
  <key>ExperiencePoints</key><integer>1375</integer>
  <key>FuelLevel</key><real>0.5</real>
  <key>completedTutorial</key><true/>
  <key>MusicMutedKey</key><false/>
  <key>RefuelDate</key><date>2016-05-01T10:00:00Z</date>
  <key>LobbyServersKey</key><array><dict><key>hostname</key><string>localhost</string><key>latency</key><real>0.05</real></dict></array>
  <key>PurchasedProducts</key><array><string>com.brinerex.cargame.cars.car_mesa_01</string></array>
  <key>SelectedWheelsForCarKey</key><dict><key>com.brinerex.cargame.cars.car_mesa_01</key><string>com.brinerex.cargame.wheels.bling</string></dict>
  <key>SomethingNew</key><string>ignored</string>
</dict></plist>";
            var settings = new Settings.Settings();

            // Import writes into the given settings. The Restart and the new instance that follow
            // show those writes reached storage.
            new OldSettingsImporter(settings).Import(new StringReader(plist));
            Restart();
            settings = new Settings.Settings();

            Assert.Equal("oldtimer", settings.Username);
            Assert.Equal("", settings.Email);
            Assert.Equal(1375, settings.ExperiencePoints);
            Assert.Equal(0.5f, settings.FuelLevel);
            Assert.True(settings.HasCompletedTutorial);
            // RefuelDate is converted to UTC before comparing, so the check holds whatever the
            // machine's time zone is.
            Assert.Equal(new System.DateTime(2016, 5, 1, 10, 0, 0, System.DateTimeKind.Utc), settings.RefuelDate.ToUniversalTime());
            Assert.Equal(0.05f, settings.LobbyServers.Single().Latency);
            Assert.Contains("com.brinerex.cargame.cars.car_mesa_01", settings.GetPurchasedProducts());
            // The plist stored the wheel under com.brinerex.cargame.cars.car_mesa_01. Here it is
            // looked up by car_mesa_01 alone, so the import is expected to strip that prefix.
            Assert.Equal("com.brinerex.cargame.wheels.bling", settings.GetSelectedWheelForCar("car_mesa_01"));

            // A device whose locale writes decimals with a comma reads the plist's reals the same.
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma. The plist's "0.5" and "0.05" must still parse as
            // those values.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                new OldSettingsImporter(settings).Import(new StringReader(plist));
            }
            finally
            {
                // The culture is restored in finally, so a failing import does not leave later
                // code on this thread running under de-DE.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(0.5f, settings.FuelLevel);
            // Single() also shows that a second import replaced the lobby server list instead of
            // appending to it.
            Assert.Equal(0.05f, settings.LobbyServers.Single().Latency);
        }
    }
}
