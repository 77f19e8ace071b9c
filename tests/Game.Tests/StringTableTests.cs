/*
 * Tests the StringHolder string table on text with CRLF line ends. Entries are "name: text" lines.
 * A name may carry a bracketed condition on variables and a braced scale, and a text may refer to
 * another entry and pass it variables. GetFullString resolves all of these with the variables it
 * is given.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Game.Tests
{
    public class StringTableTests
    {
        static StringHolder Load(string text)
        {
            // Every \n becomes \r\n, so the entries are read with CRLF line ends.
            return new StringHolder(Encoding.UTF8.GetBytes(text.Replace("\n", "\r\n")));
        }

        [Fact]
        public void ConditionVariableAndReferenceResolve()
        {
            // Entries sharing a name are tried in file order. The first whose condition holds is
            // used, and one without a condition acts as the fallback. For title with name "Bo",
            // the first condition fails, the malformed second is skipped, and Friend is returned.
            var strings = Load(
                "# menu texts\n" +
                "greet: Hello [name]!\n" +
                "who[$lang=fr]{s:3}: Qui|est la\n" +
                "who{s:2}: Who\n" +
                "ask: {greet;name=Ann} {who}\n" +
                "title[$name = \"\"]: Stranger\n" +
                "title[= $name]: Short of an operand\n" +
                "title: Friend\n");

            Assert.Equal("Hello Bo!", strings.GetFullString("greet", new Dictionary<string, string> { { "name", "Bo" } }).text);
            Assert.Equal("Hello Ann! Who", strings.GetFullString("ask").text);

            // The | in the text becomes a newline, and {s:3} sets the entry's scale, while an
            // entry without braces keeps a scale of 1.
            var fr = strings.GetFullString("who", new Dictionary<string, string> { { "lang", "fr" } });
            Assert.Equal("Qui\nest la", fr.text);
            Assert.Equal(3f, fr.meta.scale.x);
            var en = strings.GetFullString("who", new Dictionary<string, string> { { "lang", "en" } });
            Assert.Equal("Who", en.text);
            Assert.Equal(2f, en.meta.scale.y);
            Assert.Equal(1f, strings.GetFullString("greet").meta.scale.x);
            // A variable compared with an empty quoted string; a condition short of an operand is left out.
            Assert.Equal("Stranger", strings.GetFullString("title", new Dictionary<string, string> { { "name", "" } }).text);
            Assert.Equal("Friend", strings.GetFullString("title", new Dictionary<string, string> { { "name", "Bo" } }).text);
        }

        [Fact]
        public void LineWithoutSeparatorFailsTheFile()
        {
            // A single line without a colon makes the whole load throw, whereas an unknown name
            // only yields null text.
            Assert.ThrowsAny<Exception>(() => Load("good: yes\nno separator here\n"));
            Assert.Null(Load("a: b\n").GetFullString("missing").text);
        }
    }
}
