/*
 * Checks the exact text produced by the JSON writer, the EXTML method writer and the cached
 * encoder. Each case builds values, serializes them and compares the output with a literal, except
 * the cached-encoder case, which round-trips text through encode and decode. Two cases share
 * static state: Base64Enabled is switched on and restored in finally, and the encoder and EXTML
 * type handling are hit from several threads at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using XmlCaching;

namespace IxriLin.Tests
{
    public class SerializerTests
    {
        public class Inner
        {
            public string Text { get; set; }
        }

        public class Outer
        {
            public int Number { get; set; }
            public Inner Child { get; set; }
            public List<int> Items { get; set; }
        }

        [Fact]
        public void ClassToWritesNestedClassAndList()
        {
            var text = JSON.ClassTo(new Outer { Number = 3, Child = new Inner { Text = "a \"q\"\r\nb" }, Items = new List<int> { 1, 2 } });
            // In the expected text, quotes become \", the \r\n pair becomes a single escaped \n,
            // and each member, the last included, is followed by a comma.
            Assert.Equal("{\"Number\":3,\"Child\":{\"Text\":\"a \\\"q\\\"\\nb\"},\"Items\":[1,2],}", text);
        }

        [Fact]
        public void MethodWritesCallWithDictionaryAndDate()
        {
            var text = JSON.Method("show", new Dictionary<string, int> { { "a", 1 }, { "b", 2 } });
            // A dictionary becomes an array of objects with IxriLinKey and IxriLinValue members,
            // in enumeration order.
            Assert.Equal("show([{\"IxriLinKey\":\"a\",\"IxriLinValue\":1},{\"IxriLinKey\":\"b\",\"IxriLinValue\":2}])", text);
            // The month is zero-based, so March (3) is written as 2, followed by day, hour,
            // minute, second and millisecond.
            Assert.Equal("new Date(2024, 2,5,6,7,8,9)", JSON.DateTo(new DateTime(2024, 3, 5, 6, 7, 8, 9)));
        }

        [Fact]
        public void ArrayToWritesScriptValues()
        {
            Assert.Equal("[true,false]", JSON.ArrayTo(new[] { true, false }));
            Assert.Equal("[\"x\",null]", JSON.ArrayTo(new[] { "x", null }));
        }

        [Fact]
        public void MethodWritesNullUnsignedGuidAndDictionaryKeysAsScriptValues()
        {
            // null stays null, unsigned and small signed integers are bare numbers, and a Guid is
            // quoted in its default string form.
            Assert.Equal("f(null,7,8,9,-1,\"" + Guid.Empty + "\")", JSON.Method("f", null, 7u, 8UL, (ushort)9, (sbyte)-1, Guid.Empty));
            // Keys are written as script values too: a DateTime key becomes a Date constructor and
            // a Guid key a quoted string.
            Assert.Equal("g([{\"IxriLinKey\":new Date(2024, 2,5,0,0,0,0),\"IxriLinValue\":null}],[{\"IxriLinKey\":\"" + Guid.Empty + "\",\"IxriLinValue\":1}])",
                JSON.Method("g", new Dictionary<DateTime, string> { { new DateTime(2024, 3, 5), null } }, new Dictionary<Guid, int> { { Guid.Empty, 1 } }));
            // A TimeSpan is written as an object of its properties, so Ticks appears as a member.
            Assert.Contains("\"Ticks\":10,", JSON.Method("h", TimeSpan.FromTicks(10)));
        }

        public class Arrays
        {
            public int[] Ints { get; set; }
            public double[] Reals;
        }

        [Fact]
        public void ClassToWritesArrayTypesAsMembersAndLineBreaksInBase64Mode()
        {
            // Each array member is followed by a ___type member; int[] gets "32" and double[] an
            // empty string. The public field Reals is written like a property.
            Assert.Equal("{\"Ints\":[1],\"Ints___type\":\"32\",\"Reals\":[2],\"Reals___type\":\"\"}", JSON.ClassTo(new Arrays { Ints = new[] { 1 }, Reals = new[] { 2.0 } }));
            // Base64Enabled is static, so it is reset in finally even if the assertion fails.
            IxriLin.Comet.CometSettings.Base64Enabled = true;
            try
            {
                Assert.Equal("{\"Text\":\"a\\nb\"}", JSON.ClassTo(new Inner { Text = "a\r\nb" }));
            }
            finally
            {
                IxriLin.Comet.CometSettings.Base64Enabled = false;
            }
        }

        // Each mode keeps its own encoding of the same text, also while threads encode other texts.
        [Fact]
        public void CachedEncoderGivesEachModeAndThreadItsOwnEncoding()
        {
            string text = "abc", small, plain, back;
            // The same text is encoded under both flag values, and each result must decode with
            // its matching flag.
            Encoding.CachedEncoder.EncodeWithCache(ref text, out small, true);
            Encoding.CachedEncoder.EncodeWithCache(ref text, out plain, false);
            Encoding.CachedEncoder.DecodeValue(ref plain, out back, false);
            Assert.Equal(text, back);
            Encoding.CachedEncoder.DecodeValue(ref small, out back, true);
            Assert.Equal(text, back);
            int wrong = 0;
            // Four long-running tasks alternate between "v0" and "v1" by t & 1 for up to 3 s,
            // stopping early after the first mismatch. wrong is only changed through Interlocked.
            Task.WaitAll(Enumerable.Range(0, 4).Select(t => Task.Factory.StartNew(() =>
            {
                for (var watch = System.Diagnostics.Stopwatch.StartNew(); wrong == 0 && watch.ElapsedMilliseconds < 3000;)
                {
                    string value = "v" + (t & 1), encoded;
                    Encoding.CachedEncoder.EncodeWithCache(ref value, out encoded, false);
                    Encoding.CachedEncoder.DecodeValue(ref encoded, out string decoded, false);
                    if (decoded != value)
                        System.Threading.Interlocked.Increment(ref wrong);
                }
            }, TaskCreationOptions.LongRunning)).ToArray());
            Assert.Equal(0, wrong);
        }

        // DeserializeTransfer looks for a marker (id 30970) that SerializeTransfer does not write
        // under the string stand-in, so the round trip gives null there.
        [Fact]
        public void ExtmlMethod_RoundTripGivesNullUnderStringStandIn()
        {
            string text = EXTML.Method("add", 2, "three");
            Assert.Contains("<method_name>add</method_name>", text);
            // The output carries the assembly-qualified name of each argument's type as well as
            // the values.
            Assert.Contains(typeof(int).AssemblyQualifiedName, text);
            Assert.Contains(typeof(string).AssemblyQualifiedName, text);
            Assert.Contains(">three<", text);
            Assert.Null(XmlTransferSerializer.DeserializeTransfer(ref text));
        }

        [Fact]
        public void ExtmlMethodOnANewTypeSetFromSeveralThreads()
        {
            var barrier = new Barrier(4);
            // The barrier releases all four calls together, so a (ushort, long) argument set is
            // written from several threads at the same moment.
            var calls = Enumerable.Range(0, 4).Select(i => Task.Factory.StartNew(() => { barrier.SignalAndWait(); return EXTML.Method("m", (ushort)i, 2L); }, TaskCreationOptions.LongRunning)).ToArray();
            Assert.All(calls, call => Assert.Contains("<method_name>m</method_name>", call.Result));
        }
    }
}
