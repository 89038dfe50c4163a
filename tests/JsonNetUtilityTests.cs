/*
 * Checks JsonNetUtility's JSON and BSON round trips. The Sweep and Band test types hold a Band in
 * an object-typed property, so a copy only comes back right if a type name is written and read
 * back. One test also runs serialization from several threads at once. Another checks that a type
 * name that cannot be bound throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace Keysight.PhysicsJson.Tests
{
    /// <summary>
    /// Settings is declared as object, so only an embedded "$type" lets deserialization rebuild a
    /// Band rather than a generic object.
    /// </summary>
    public class Sweep
    {
        public string Name { get; set; }
        public object Settings { get; set; }

        /// <summary>
        /// Marked ignored, so it is left out of the output and comes back null after a round trip.
        /// </summary>
        [JsonNet.JsonIgnore]
        public string LocalOnly { get; set; }
    }

    public class Band
    {
        public double StartHz { get; set; }
        public int[] Points { get; set; }
    }

    public class JsonNetUtilityTests
    {
        static Sweep NewSweep()
        {
            return new Sweep { Name = "wide", Settings = new Band { StartHz = 1e6, Points = new[] { 1, 2 } }, LocalOnly = "x" };
        }

        /// <summary>
        /// Checks a deserialized copy against NewSweep field by field; LocalOnly must be null
        /// because it was never written.
        /// </summary>
        static void AssertSame(object copy)
        {
            Sweep sweep = Assert.IsType<Sweep>(copy);
            Assert.Equal("wide", sweep.Name);
            Band band = Assert.IsType<Band>(sweep.Settings);
            Assert.Equal(1e6, band.StartHz);
            Assert.Equal(new[] { 1, 2 }, band.Points);
            Assert.Null(sweep.LocalOnly);
        }

        [Fact]
        public void Json_KeepsTypeNamesBothWays_AndLeavesOutJsonIgnore()
        {
            string json = JsonNetUtility.JsonNetSerialize(NewSweep());

            // The type name is the full name plus the short assembly name, with no version.
            Assert.Contains("\"$type\":\"Keysight.PhysicsJson.Tests.Band, Keysight.PhysicsJson.Tests\"", json);
            Assert.DoesNotContain("LocalOnly", json);
            // Deserializing as object still yields a Sweep, because the root's own "$type" picks
            // the class.
            AssertSame(JsonNetUtility.JsonNetDeserialize(json, typeof(object)));
        }

        [Fact]
        public void Json_FromSeveralThreadsAtOnce_EachGetsItsOwnText()
        {
            // Eight bands with 500-point arrays make each text long, so calls on different threads
            // overlap while they write.
            Band[] bands = Enumerable.Range(0, 8).Select(i => new Band { StartHz = i, Points = new int[500] }).ToArray();
            // The expected texts are made one at a time, before any concurrency, as the reference.
            string[] expected = bands.Select(JsonNetUtility.JsonNetSerialize).ToArray();

            Task.WaitAll(Enumerable.Range(0, 4).Select(t => Task.Factory.StartNew(() =>
            {
                // Four long-running tasks each serialize 500 times, cycling through the eight
                // bands by i % 8; any mixing of output between threads shows up as a mismatch.
                for (int i = 0; i < 500; i++)
                {
                    Assert.Equal(expected[i % 8], JsonNetUtility.JsonNetSerialize(bands[i % 8]));
                }
            }, TaskCreationOptions.LongRunning)).ToArray());
        }

        [Fact]
        public void Bson_KeepsTypeNamesBothWays()
        {
            AssertSame(JsonNetUtility.BsonNetDeserialize(JsonNetUtility.BsonNetSerialize(NewSweep()), typeof(object)));
        }

        [Fact]
        public void TypeNameThatDoesNotBind_Throws()
        {
            // The assembly resolves but the type name does not, so binding fails during
            // deserialization.
            string json = "{\"$type\":\"Keysight.PhysicsJson.Tests.Missing, Keysight.PhysicsJson.Tests\"}";

            Assert.Throws<JsonSerializationException>(() => JsonNetUtility.JsonNetDeserialize(json, typeof(object)));
        }
    }
}
