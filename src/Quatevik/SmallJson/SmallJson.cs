/*
 * A small JSON model and codec: JsonObject, JsonArray and JsonValue form a tree under JsonBase,
 * which also holds the tokenizer, the recursive-descent parser and the shared printing helpers.
 * Every scalar is kept as a string; typing happens on read through GetInt, GetDouble or GetBool,
 * and on print, where numeric-looking text and true, false or null are written bare. Decode reads
 * one token and dispatches to ParseObject or ParseArray, which call each other for nesting and
 * share one State. Encode and Print walk the tree back to text, optionally indented two spaces per
 * level. Parsing is lenient: commas are optional and an unterminated container ends at end of
 * input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Quatevik.SmallJson
{
	/// <summary>
	/// Keys are unique, so Add with an existing name replaces the value. Print and enumeration
	/// follow the Dictionary's enumeration order, which is not guaranteed to be insertion order.
	/// </summary>
	public class JsonObject : JsonBase, IEnumerable<KeyValuePair<string, JsonBase>>
	{
		private Dictionary<string, JsonBase> objects = new Dictionary<string, JsonBase>();
		public JsonObject()
		{

		}

		/// <summary>
		/// Keeps the passed dictionary itself, not a copy, so later changes through either
		/// reference are seen by both.
		/// </summary>
		public JsonObject(Dictionary<string, JsonBase> objs)
		{
			objects = objs;
		}

		public int Length { get { return objects.Count; } }

		public List<string> GetKeys()
		{
			return new List<string>(objects.Keys);
		}

		public void Add(string name, JsonBase o)
		{
			objects[name] = o;
		}

		public void Add(string name, string value)
		{
			Add(name, new JsonValue(value));
		}

		public void Add(string name, int value)
		{
			Add(name, new JsonValue(value));
		}

		public void Add(string name, double value)
		{
			Add(name, new JsonValue(value));
		}

		/// <summary>
		/// Returns null for a missing key. The typed getters build on this, so a missing or
		/// wrong-typed entry gives null for objects and arrays and the JsonValue defaults for
		/// scalars: GetInt("n") on {"n":[1]} returns 0.
		/// </summary>
		public JsonBase Get(string name)
		{
			JsonBase obj;
			objects.TryGetValue(name, out obj);
			return obj;
		}

		public T Get<T>(string name) where T : JsonBase
		{
			return Get(name) as T;
		}

		public JsonObject GetObject(string name)
		{
			return Get<JsonObject>(name);
		}

		public JsonArray GetArray(string name)
		{
			return Get<JsonArray>(name);
		}

		public string GetString(string name)
		{
			return JsonValue.GetString(Get<JsonValue>(name));
		}

		public int GetInt(string name)
		{
			// A present value that is not an integer, such as 1.5 or a word, makes Int32.Parse
			// throw FormatException instead of returning 0.
			return JsonValue.GetInt(Get<JsonValue>(name));
		}

		public double GetDouble(string name)
		{
			return JsonValue.GetDouble(Get<JsonValue>(name));
		}

		public JsonBase this[string index]
		{
			get { return Get(index); }
			set { Add(index, value); }
		}

		/// <summary>
		/// L counts down so no comma follows the last entry. With indent, each key goes on its own
		/// line at level+1 and the closing brace at level. Unindented, {a:1,b:"x"} prints as {"a":
		/// 1,"b": "x"}.
		/// </summary>
		public override string Print(bool indent, int level)
		{
			StringBuilder result = new StringBuilder();

			if(indent)
			{
				result.AppendLine("{");
			}
			else
			{
				result.Append('{');
			}

			int L = objects.Count;
			foreach (KeyValuePair<string, JsonBase> kv in objects)
			{
				if (!indent)
				{
					PrintLiteral(kv.Key, result);
				}
				else
				{
					PrintIndentLiteral(kv.Key, level + 1, result);
				}
				result.Append(": ");
				result.Append(kv.Value.Print(indent, level + 1));
				L--;
				if(L > 0)
				{
					result.Append(',');
					if (indent)
					{
						result.Append('\n');
					}
				}
			}

			if (!indent)
			{
				result.Append('}');
			}
			else
			{
				result.Append('\n');
				PrintIndent("}", level, result);
			}

			return result.ToString();
		}

		IEnumerator<KeyValuePair<string, JsonBase>> IEnumerable<KeyValuePair<string, JsonBase>>.GetEnumerator()
		{
			return objects.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return objects.GetEnumerator();
		}
	}

	/// <summary>
	/// Ordered list of items; it can hold null entries, which come from the padding in the indexer
	/// setter.
	/// </summary>
	public class JsonArray : JsonBase
	{
		private List<JsonBase> objects = new List<JsonBase>();

		public JsonArray()
		{

		}

		public int Length { get { return objects.Count; } }

		public void Add(JsonBase o)
		{
			objects.Add(o);
		}

		public void Add(string value)
		{
			objects.Add(new JsonValue(value));
		}

		public void Add(int value)
		{
			objects.Add(new JsonValue(value));
		}

		public void Add(double value)
		{
			objects.Add(new JsonValue(value));
		}

		/// <summary>
		/// Out-of-range indexes, negative ones included, give null instead of throwing, so the
		/// typed getters return their defaults for them.
		/// </summary>
		public JsonBase Get(int index)
		{
			if (index < 0 || index >= objects.Count)
			{
				return null;
			}
			return objects[index];
		}

		public T Get<T>(int index) where T : JsonBase
		{
			return Get(index) as T;
		}

		public JsonObject GetObject(int index)
		{
			return Get<JsonObject>(index);
		}

		public JsonArray GetArray(int index)
		{
			return Get<JsonArray>(index);
		}

		public string GetString(int index)
		{
			return JsonValue.GetString(Get<JsonValue>(index));
		}

		public int GetInt(int index)
		{
			return JsonValue.GetInt(Get<JsonValue>(index));
		}

		public double GetDouble(int index)
		{
			return JsonValue.GetDouble(Get<JsonValue>(index));
		}

		public bool GetBool(int index)
		{
			return JsonValue.GetBool(Get<JsonValue>(index));
		}

		/// <summary>
		/// Setting past the end grows the list with nulls up to the index: on an empty array, a[2]
		/// = v gives [null, null, v]. A negative index is ignored.
		/// </summary>
		public JsonBase this[int index]
		{
			get { return Get(index); }
			set
			{
				if (index >= 0)
				{
					while (index >= objects.Count)
					{
						// pad array with null items
						objects.Add(null);
					}
					objects[index] = value;
				}
			}
		}

		/// <summary>
		/// Items are separated as in JsonObject.Print; with indent each item is prefixed by
		/// PrintIndent at level+1, and a nested container starts its bracket there.
		/// </summary>
		public override string Print(bool indent, int level)
		{
			StringBuilder result = new StringBuilder();
			if(indent)
			{
				result.AppendLine("[");
			}
			else
			{
				result.Append('[');
			}

			int L = objects.Count;
			for (var i = 0; i < objects.Count; i++)
			{
				JsonBase obj = objects[i];
				if(indent)
				{
					PrintIndent("", level + 1, result);
				}
				result.Append(obj.Print(indent, level + 1));
				L--;
				if(L > 0)
				{
					result.Append(',');
					if(indent)
					{
						result.Append('\n');
					}
				}
			}

			if (!indent)
			{
				result.Append(']');
			}
			else
			{
				result.Append('\n');
				PrintIndent("]", level, result);
			}
			return result.ToString();
		}
	}

	/// <summary>
	/// Holds every scalar as text. A parsed value keeps its exact source text, so 1e3 stays 1e3
	/// until read with GetDouble, and a quoted "true" and a bare true both end up as the text true.
	/// </summary>
	public class JsonValue : JsonBase
	{
		string value;
		public JsonValue(string value)
		{
			this.value = value;
		}

		public JsonValue(int value)
		{
			this.value = value.ToString();
		}

		/// <summary>
		/// Invariant culture writes 1.5 as 1.5 under any current culture, matching the invariant
		/// parse in GetDouble.
		/// </summary>
		public JsonValue(double value)
		{
			this.value = value.ToString(CultureInfo.InvariantCulture);
		}

		public void SetValue(string v)
		{
			this.value = v;
		}

		public string GetValue()
		{
			return this.value;
		}

		/// <summary>
		/// A missing value gives the empty string, so absent and empty text look the same here; a
		/// parsed JSON null reads as the text null.
		/// </summary>
		public static string GetString(JsonValue v)
		{
			if (v == null)
			{
				return "";
			}
			return v.value;
		}

		public static int GetInt(JsonValue v)
		{
			if (v == null)
			{
				return 0;
			}
			return Int32.Parse(v.value);
		}

		public static double GetDouble(JsonValue v)
		{
			if (v == null)
			{
				return 0.0;
			}
			return Double.Parse(v.value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Only the exact lowercase text true gives true, so True or 1 give false; a parsed quoted
		/// "true" also gives true, because quotes are not kept.
		/// </summary>
		public static bool GetBool(JsonValue v)
		{
			if (v == null)
			{
				return false;
			}
			return v.value == "true";
		}

		/// <summary>
		/// A missing value (null reference) does not count as null here; only stored text equal to
		/// null does, including a parsed quoted "null".
		/// </summary>
		public static bool IsNullValue(JsonValue v)
		{
			if (v == null)
			{
				return false;
			}
			return v.value == "null";
		}

		private static bool IsNumeric(string str)
		{
			// Only text in JSON's number form: "1,000" or "NaN" would not read back.
			return System.Text.RegularExpressions.Regex.IsMatch(str, @"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$");
		}

		public override string Print(bool indent, int level)
		{
			// A string that parses as a number or equals true/false/null prints without quotes, so
			// the string "42" comes back as the number 42. A null string prints as null.
			if (value == null)
			{
				return "null";
			}
			if (IsNumeric(value) || value == "true" || value == "false" || value == "null")
			{
				return value;
			}
			else
			{
				return '"' + EscapeLiteral(value) + '"';
			}
		}

		/// <summary>
		/// Returns the raw stored text without quotes or escaping, unlike Print, and null when the
		/// value was built from a null string.
		/// </summary>
		public override string ToString()
		{
			return this.value;
		}
	}

	public abstract class JsonBase
	{
		/// <summary>
		/// The characters that make EscapeLiteral rewrite a value: the quote, the backslash and
		/// every control character, which a JSON string holds only escaped.
		/// </summary>
		private static readonly char[] indents = "\"\\".Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();
		/// <summary>
		/// Characters that end a bare literal in ReadLiteral, besides whitespace; the quote is not
		/// among them, so a quote inside a bare word stays part of the text.
		/// </summary>
		private const string Seps = ":,{}[]";
		private struct Token
		{
			public TokenType type;
			public string value;

			public Token(TokenType type, string value)
			{
				this.type = type;
				this.value = value;
			}
		}

		enum TokenType : int
		{
			Literal = 0,
			StartBlock = 1,
			EndBlock = 2,
			StartArray = 3,
			EndArray = 4,
			Comma = 5,
			Colon = 6,
			EOF = 7
		}

		/// <summary>
		/// Carries one scratch StringBuilder through a single Decode. ReadString clears and reuses
		/// it, which works because each string is copied out with ToString before the next one is
		/// read.
		/// </summary>
		class State
		{
			StringBuilder scratchBuilder;

			public StringBuilder GetScratchBuilder()
			{
				if (scratchBuilder == null)
				{
					scratchBuilder = new StringBuilder();
				}
				scratchBuilder.Length = 0;
				return scratchBuilder;
			}
		}

		public abstract string Print(bool indent, int level);

		protected static string EscapeLiteral(string value)
		{
			if(value.IndexOfAny(indents) == -1)
			{
				return value;
			}
			// Backslash is replaced first so the backslashes added by the later replacements are
			// not doubled again. The other control characters are written as \u escapes.
			return System.Text.RegularExpressions.Regex.Replace(value.Replace("\\", "\\\\")
				.Replace("\"", "\\\"")
				.Replace("\n", "\\n")
				.Replace("\r", "\\r")
				.Replace("\t", "\\t"), "[\u0000-\u001f]", c => "\\u" + ((int)c.Value[0]).ToString("x4"));
		}

		protected static void PrintLiteral(string value, StringBuilder result)
		{
			result.Append('\"');
			result.Append(EscapeLiteral(value));
			result.Append('\"');
		}

		/// <summary>
		/// Indents two spaces per level before the quoted key; JsonObject.Print uses it for keys
		/// when indenting.
		/// </summary>
		protected static void PrintIndentLiteral(string value, int level, StringBuilder result)
		{
			result.Append(' ', level * 2);
			result.Append('\"');
			result.Append(EscapeLiteral(value));
			result.Append('\"');
		}

		protected static void PrintIndent(string value, int level, StringBuilder result)
		{
			result.Append(' ', level * 2);
			result.Append(value);
		}

		protected static void PrintIndentLine(string value, int level, StringBuilder result)
		{
			result.Append(' ', level * 2);
			result.AppendLine(value);
		}

		/// <summary>
		/// Level -1 matters only for indentation, which is off here, so the result is the same
		/// compact text Encode gives with indent false.
		/// </summary>
		public string Print()
		{
			return Print(false, -1);
		}

		/// <summary>
		/// Consumes whitespace with Peek and Read, leaving the next character unread for
		/// ReadNextToken to classify.
		/// </summary>
		private static void MoveToNextToken(TextReader stream)
		{
			int v = stream.Peek();
			while (v != -1)
			{
				if (!Char.IsWhiteSpace((char)v))
				{
					break;
				}
				stream.Read();
				v = stream.Peek();
			}
		}

		/// <summary>
		/// Called after the opening quote has been consumed; reads up to and including the closing
		/// quote, which is not added. Without a closing quote it returns what was read up to end of
		/// input.
		/// </summary>
		static string ReadString(TextReader stream, State state)
		{
			var sb = state.GetScratchBuilder();
			int v = stream.Peek();
			while (v != -1)
			{
				char c = (char)v;
				if (c == '"')
				{
					stream.Read(); // eat the "
					break;
				}
				if (c == '\\')
				{
					stream.Read();
					// \n, \t, \r, \b, \f and \uXXXX are translated; any other escaped character,
					// such as " or \, is kept as it is without the backslash.
					c = (char)stream.Peek();
					if (c == 'n')
					{
						c = '\n';
					}
					else if (c == 't')
					{
						c = '\t';
					}
					else if (c == 'r')
					{
						c = '\r';
					}
					else if (c == 'b')
					{
						c = '\b';
					}
					else if (c == 'f')
					{
						c = '\f';
					}
					else if (c == 'u')
					{
						// Each step eats the character before and reads the next hex digit; the
						// last digit is eaten below, as any escaped character is.
						int code = 0;
						for (int i = 0; i < 4; i++)
						{
							stream.Read();
							// Base-16 conversion accepts a to f in either case, and a non-hex
							// character throws FormatException. Example: the digits 0041 give 0,
							// 0, 4, then 4*16+1 = 65.
							code = code * 16 + Convert.ToInt32(((char)stream.Peek()).ToString(), 16);
						}
						c = (char)code;
					}
				}
				sb.Append(c);
				stream.Read();
				v = stream.Peek();
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads a bare token such as 123, true or null up to a separator or whitespace and keeps
		/// its text verbatim; nothing is validated, so any word is accepted as a value.
		/// </summary>
		static string ReadLiteral(TextReader stream, State state)
		{
			var sb = new StringBuilder();
			int v = stream.Peek();
			while (v != -1)
			{
				char c = (char)v;
				if (Seps.IndexOf(c) != -1 || Char.IsWhiteSpace(c))
				{
					break;
				}
				sb.Append(c);
				stream.Read();
				v = stream.Peek();
			}
			return sb.ToString();
		}

		/// <summary>
		/// Punctuation is consumed and returned without a value; a quote starts a string token and
		/// anything else a bare literal. Both kinds become TokenType.Literal, so quoted and bare
		/// values can't be told apart after parsing.
		/// </summary>
		static Token ReadNextToken(TextReader stream, State state)
		{
			MoveToNextToken(stream);
			if (stream.Peek() == -1)
			{
				return new Token(TokenType.EOF, null);
			}
			char c = (char)stream.Peek();
			if (c == '{')
			{
				stream.Read();
				return new Token(TokenType.StartBlock, null);
			}
			if (c == '}')
			{
				stream.Read();
				return new Token(TokenType.EndBlock, null);
			}
			if (c == '[')
			{
				stream.Read();
				return new Token(TokenType.StartArray, null);
			}
			if (c == ']')
			{
				stream.Read();
				return new Token(TokenType.EndArray, null);
			}
			if (c == ':')
			{
				stream.Read();
				return new Token(TokenType.Colon, null);
			}
			if (c == ',')
			{
				stream.Read();
				return new Token(TokenType.Comma, null);
			}
			if (c == '"')
			{
				stream.Read();
				return new Token(TokenType.Literal, ReadString(stream, state));
			}
			return new Token(TokenType.Literal, ReadLiteral(stream, state));
		}

		/// <summary>
		/// Consumes the next token whether or not it matches and returns its type through type for
		/// the caller's error message.
		/// </summary>
		private static bool Expect(TextReader stream, TokenType tok, out TokenType type, State state)
		{
			Token p = ReadNextToken(stream, state);
			type = p.type;
			return p.type == tok;
		}

		/// <summary>
		/// Called after [ is consumed; returns after the matching ] or at end of input. Tokens that
		/// are not values, such as a colon or a stray }, are skipped, so [1,,2] yields the two
		/// items 1 and 2.
		/// </summary>
		private static JsonArray ParseArray(TextReader stream, State state)
		{
			JsonArray result = new JsonArray();
			var current = ReadNextToken(stream, state);
			bool expectComma = false;
			while (current.type != TokenType.EOF && current.type != TokenType.EndArray)
			{
				if (current.type == TokenType.Literal)
				{
					result.Add(new JsonValue(current.value));
					expectComma = true;
				}
				else if (current.type == TokenType.StartBlock)
				{
					result.Add(ParseObject(stream, state));
					expectComma = true;
				}
				else if (current.type == TokenType.StartArray)
				{
					result.Add(ParseArray(stream, state));
					expectComma = true;
				}

				current = ReadNextToken(stream, state);
				if (current.type == TokenType.Comma && expectComma)
				{
					current = ReadNextToken(stream, state);
				}
			}

			return result;
		}

		/// <summary>
		/// Called after { is consumed. Each entry must be a literal name, a colon and a value, or
		/// it throws. A duplicate name keeps the last value because Add overwrites, and bare words
		/// are accepted as names, so {a:1} gives key a.
		/// </summary>
		private static JsonObject ParseObject(TextReader stream, State state)
		{
			JsonObject result = new JsonObject();
			var current = ReadNextToken(stream, state);
			bool expectComma = false;
			while (current.type != TokenType.EOF && current.type != TokenType.EndBlock)
			{
				if (current.type == TokenType.Literal)
				{
					string name = current.value;
					TokenType type;
					if (!Expect(stream, TokenType.Colon, out type, state))
					{
						throw new Exception("Expected colon after name literal " + name + ", got " + type);
					}

					Token value = ReadNextToken(stream, state);
					if (value.type == TokenType.Literal)
					{
						result.Add(name, new JsonValue(value.value));
					}
					else if (value.type == TokenType.StartBlock)
					{
						result.Add(name, ParseObject(stream, state));
					}
					else if (value.type == TokenType.StartArray)
					{
						result.Add(name, ParseArray(stream, state));
					}
					else
					{
						throw new Exception("Unexpected " + current.type + " after block literal");
					}
					expectComma = true;
				}
				else
				{
					throw new Exception("Unexpected " + current.type + " in block");
				}

				current = ReadNextToken(stream, state);
				if (current.type == TokenType.Comma && expectComma)
				{
					current = ReadNextToken(stream, state);
				}
			}

			return result;
		}


		/// <summary>
		/// Input that does not start with { or [ after whitespace is wrapped whole, unparsed and
		/// untrimmed, as a JsonValue, so the input "x" keeps its quotes. Text after the root
		/// container's closing bracket is not read.
		/// </summary>
		public static JsonBase Decode(string str)
		{
			using (var stream = new StringReader(str))
			{
				State state = new State();
                Token start = ReadNextToken(stream, state);
				if(start.type == TokenType.StartBlock)
				{
					return ParseObject(stream, state);
				}
				else if(start.type == TokenType.StartArray)
				{
					return ParseArray(stream, state);
				}
				return new JsonValue(str);
			}
		}

		/// <summary>
		/// When the parsed root is not a T, for example an array decoded as JsonObject, it returns
		/// a new empty T by default, or null when emptyOnNull is false.
		/// </summary>
		public static T Decode<T>(string str, bool emptyOnNull = true) where T : JsonBase, new()
		{
			var val = Decode(str) as T;
			if (val != null || !emptyOnNull)
			{
				return val;
			}
			return new T();
		}

		/// <summary>
		/// A null tree encodes as the empty string, not as null; printing starts at level 0.
		/// </summary>
		public static string Encode(JsonBase obj, bool indent = false)
		{
			if (obj == null)
			{
				return "";
			}
			return obj.Print(indent, 0);
		}
	}

}
