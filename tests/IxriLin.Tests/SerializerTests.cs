using System;
using System.Collections.Generic;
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
            Assert.Equal("{\"Number\":3,\"Child\":{\"Text\":\"a \\\"q\\\"\\nb\"},\"Items\":[1,2],}", text);
        }

        [Fact]
        public void MethodWritesCallWithDictionaryAndDate()
        {
            var text = JSON.Method("show", new Dictionary<string, int> { { "a", 1 }, { "b", 2 } });
            Assert.Equal("show([{\"IxriLinKey\":\"a\",\"IxriLinValue\":1},{\"IxriLinKey\":\"b\",\"IxriLinValue\":2}])", text);
            Assert.Equal("new Date(2024, 2,5,6,7,8,9)", JSON.DateTo(new DateTime(2024, 3, 5, 6, 7, 8, 9)));
        }

        [Fact]
        public void ArrayToWritesScriptValues()
        {
            Assert.Equal("[true,false]", JSON.ArrayTo(new[] { true, false }));
            Assert.Equal("[\"x\",null]", JSON.ArrayTo(new[] { "x", null }));
        }

        // DeserializeTransfer looks for a marker (id 30970) that SerializeTransfer does not write
        // under the string stand-in, so the round trip gives null there.
        [Fact]
        public void ExtmlMethod_RoundTripGivesNullUnderStringStandIn()
        {
            string text = EXTML.Method("add", 2, "three");
            Assert.Contains("<method_name>add</method_name>", text);
            Assert.Contains(typeof(int).AssemblyQualifiedName, text);
            Assert.Contains(typeof(string).AssemblyQualifiedName, text);
            Assert.Contains(">three<", text);
            Assert.Null(XmlTransferSerializer.DeserializeTransfer(ref text));
        }
    }
}
