/*
 * Gives the ghost replay reader a replay built by hand, wrapped in a TextAsset. It checks that the
 * level checksum and the states come back in file order, each as the type named by its Type field,
 * and that one unknown Type aborts the whole read.
 */
using CarGame.Car.GameState;
using UnityEngine;
using UnityEngine.Assertions;
using Xunit;

namespace CarGame.Tests
{
    public class GhostFileReaderTests
    {
        /// <summary>
        /// An all-zero rigid body, reused for the car body and both wheels.
        /// </summary>
        private const string Rigidbody = "{\"Angle\":0,\"Angular_velocity\":0,\"Position_x\":0,\"Position_y\":0,\"Velocity_x\":0,\"Velocity_y\":0}";

        /// <summary>
        /// Builds a replay with two entries: a car state at time 0.5, then an entry whose Type is
        /// the argument and which carries finish fields (elapsed time, username, top speed).
        /// </summary>
        private static string Ghost(string secondType)
        {
            return "{\"meta\":{\"level_checksum\":\"abc123\"},\"replay\":[" +
                   "{\"Type\":\"state\",\"Time\":0.5,\"State\":{\"Accel\":true,\"Brake\":false,\"Nitro\":false,\"Rocket\":false," +
                   "\"Body\":" + Rigidbody + ",\"Front_wheel\":" + Rigidbody + ",\"Rear_wheel\":" + Rigidbody + "}}," +
                   "{\"Type\":\"" + secondType + "\",\"Elapsed\":42.25,\"Username\":\"ghost\",\"TopSpeed\":30}]}";
        }

        [Fact]
        public void ReadsStatesInFileOrder()
        {
            var replay = new GhostFileReader().ReadFile(new TextAsset(Ghost("player_finished")));

            Assert.Equal("abc123", replay.LevelChecksum);
            Assert.Equal(2, replay.States.Length);
            // The casts also check that each entry was read as the class its Type names.
            Assert.Equal(0.5f, ((CarState)replay.States[0]).Time);
            var finished = (PlayerFinishedState)replay.States[1];
            Assert.Equal(42.25f, finished.Elapsed);
            Assert.Equal("ghost", finished.Username);
        }

        [Fact]
        public void UnknownStateTypeFailsTheWholeFile()
        {
            // An unrecognised Type throws Unity's AssertionException instead of skipping the
            // entry.
            Assert.Throws<AssertionException>(() => new GhostFileReader().ReadFile(new TextAsset(Ghost("teleport"))));
        }
    }
}
