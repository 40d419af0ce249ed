/*
 * Exercises the JSON library and the game code built on it. It reads a lobby "state" message into
 * a CarState, writes a message and reads it back, keeps object keys in source order, turns
 * malformed text into null, and frames a protocol message as a length prefix followed by UTF-8
 * bytes.
 */
using Boomlagoon.JSON;
using CarGame.Car;
using CarGame.Car.GameState;
using CarGame.Network;
using Xunit;

namespace CarGame.Tests
{
    public class JsonTests
    {
        [Fact]
        public void LobbyStateMessageIsReadAsTheCarState()
        {
            var text = "{\"Type\":\"state\",\"Time\":3.5,\"State\":{\"Accel\":false,\"Brake\":true,\"Nitro\":false,\"Rocket\":true,\"Username\":\"anna\"," +
                       "\"Body\":{\"Angle\":0.5,\"Angular_velocity\":-1.25,\"Position_x\":-12.25,\"Position_y\":3,\"Velocity_x\":1e-1,\"Velocity_y\":0}," +
                       "\"Front_wheel\":{\"Angle\":0,\"Angular_velocity\":0,\"Position_x\":1,\"Position_y\":2,\"Velocity_x\":0,\"Velocity_y\":0}," +
                       "\"Rear_wheel\":{\"Angle\":0,\"Angular_velocity\":0,\"Position_x\":-1,\"Position_y\":2,\"Velocity_x\":0,\"Velocity_y\":0}}}";

            // FromJson picks the state class from the Type field: "state" becomes a CarState.
            var state = (CarState)ReplayState.FromJson(JSONObject.Parse(text));

            Assert.Equal(3.5f, state.Time);
            // Brake on with Accel off reads as CarInput.Left.
            Assert.Equal(CarInput.Left, state.GetCarInput());
            Assert.True(state.Rocket);
            Assert.Equal("anna", state.Username);
            Assert.Equal(-12.25f, state.Body.Position.x);
            // The exponent form 1e-1 in the text reads as 0.1.
            Assert.Equal(0.1f, state.Body.Velocity.x);
            Assert.Equal(-1.25f, state.Body.AngularVelocity);
        }

        [Fact]
        public void WrittenMessageReadsBackWithEscapesAndNumbers()
        {
            var carConfig = new JSONObject();
            carConfig.Add("CarName", "car_tierra_01");
            var message = new JSONObject();
            message.Add("Type", "chat_message");
            // The message holds a quote, a backslash, a non-ASCII letter, a newline and a symbol
            // outside Latin-1, all of which must survive the round trip.
            message.Add("Message", "\"hi\"\\ \u00e5\n\u263a");
            message.Add("Elapsed", 61.5f);
            message.Add("Robot", false);
            message.Add("CarConfig", carConfig);

            var text = message.ToString();
            var read = JSONObject.Parse(text);

            // The newline must be written escaped, so the serialized text stays on one line.
            Assert.DoesNotContain("\n", text);
            Assert.Equal("\"hi\"\\ \u00e5\n\u263a", read.GetString("Message"));
            // GetNumber returns a double, and 61.5 is exact in both float and double.
            Assert.Equal(61.5, read.GetNumber("Elapsed"));
            Assert.False(read.GetBoolean("Robot"));
            Assert.Equal("car_tierra_01", read.GetObject("CarConfig").GetString("CarName"));
            // Missing keys do not throw: a string read gives "" and a number read gives NaN.
            Assert.Equal("", read.GetString("Missing"));
            Assert.True(double.IsNaN(read.GetNumber("Missing")));
        }

        [Fact]
        public void RestErrorBodyKeepsItsKeysInOrder()
        {
            var body = JSONObject.Parse("{\"username\":[\"A user with that username already exists.\",\"Too short.\"],\"detail\":\"Not found\"}");

            var keys = new System.Collections.Generic.List<string>();
            // Enumerating the object yields its pairs in the order they appear in the text.
            foreach (var pair in body) keys.Add(pair.Key);

            Assert.Equal(new[] { "username", "detail" }, keys);
            Assert.Equal(2, body.GetArray("username").Length);
            Assert.Equal("Too short.", body.GetArray("username")[1].Str);
            Assert.Equal(JSONValueType.String, body.GetValue("detail").Type);
        }

        /// <summary>
        /// Each input must parse to null: empty text, an unclosed object, a missing value, text
        /// after the object, an array at the top level, and a number with a leading zero.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{")]
        [InlineData("{\"a\":}")]
        [InlineData("{\"a\":1} x")]
        [InlineData("[1,2]")]
        [InlineData("{\"a\":01}")]
        public void BadTextParsesToNull(string text)
        {
            Assert.Null(JSONObject.Parse(text));
        }

        [Fact]
        public void ProtocolMessageIsLengthPrefixedUtf8()
        {
            var message = new JSONObject();
            message.Add("Type", "ping");
            message.Add("Name", "\u00e5");

            // The message is framed as a four-byte length followed by the JSON text in UTF-8.
            var bytes = CarGameServer.CreateProtocolMessage(message);

            // The expected body has no spaces and keeps the keys in the order they were added. The
            // non-ASCII letter takes two bytes, so the prefix counts bytes, not characters.
            var body = System.Text.Encoding.UTF8.GetBytes("{\"Type\":\"ping\",\"Name\":\"\u00e5\"}");
            // The body is shorter than 256 bytes, so only the last byte of the big-endian length
            // is nonzero.
            Assert.Equal(new byte[] { 0, 0, 0, (byte)body.Length }, bytes[..4]);
            Assert.Equal(body, bytes[4..]);
        }
    }
}
