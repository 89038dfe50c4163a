using System;
using Newtonsoft.Json;
using Xunit;

namespace Keysight.PhysicsJson.Tests
{
    public class Sweep
    {
        public string Name { get; set; }
        public object Settings { get; set; }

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

            Assert.Contains("\"$type\":\"Keysight.PhysicsJson.Tests.Band, Keysight.PhysicsJson.Tests\"", json);
            Assert.DoesNotContain("LocalOnly", json);
            AssertSame(JsonNetUtility.JsonNetDeserialize(json, typeof(object)));
        }

        [Fact]
        public void Bson_KeepsTypeNamesBothWays()
        {
            AssertSame(JsonNetUtility.BsonNetDeserialize(JsonNetUtility.BsonNetSerialize(NewSweep()), typeof(object)));
        }

        [Fact]
        public void TypeNameThatDoesNotBind_Throws()
        {
            string json = "{\"$type\":\"Keysight.PhysicsJson.Tests.Missing, Keysight.PhysicsJson.Tests\"}";

            Assert.Throws<JsonSerializationException>(() => JsonNetUtility.JsonNetDeserialize(json, typeof(object)));
        }
    }
}
