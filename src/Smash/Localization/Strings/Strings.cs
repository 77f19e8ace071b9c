/*
 * Parses and evaluates localized string definitions. StringMatchParser turns a key such as
 * id{s:1.2}[expr] and its value text into a StringMatch: the braces become a StringMeta holding a
 * line number and optional scale, the brackets become a StringExpr condition, and the value
 * becomes a tree of StringValue nodes. Compose folds several definitions of one key into a
 * CompoundStringMatch, which answers with the first definition that applies. Value nodes join
 * literal text, fill [var] placeholders from the holder context and resolve {key} references back
 * through the context, optionally with extra variables written after a semicolon.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Melvorio;

namespace Smash.Localization.Strings
{
    /// <summary>
    /// One definition of a key: GetMatch returns the StringValue to use for a key and context, or
    /// null when this definition does not apply.
    /// </summary>
    public abstract class StringMatch
    {
        protected StringMatch(StringMeta meta) { this.meta = meta; }

        public int Lineno { get { return meta.lineno; } }

        public abstract StringValue GetMatch(string key, IStringHolderContext ctx);
        /// <summary>
        /// By default a definition refuses to absorb another, so Compose builds a compound; only
        /// CompoundStringMatch accepts.
        /// </summary>
        protected virtual bool TryAdd(string key, StringMatch a) { return false; }
        /// <summary>
        /// Used only to detect redefinitions, and by default nothing counts as equal.
        /// </summary>
        public virtual bool MatchEqual(StringMatch a) { return false; }

        /// <summary>
        /// This definition's scale is multiplied into the caller's metadata only when there is a
        /// match and the meta set a scale. For example, an incoming 1.0 with s:1.5 becomes 1.5.
        /// With no match it returns an empty string and leaves metadata unchanged.
        /// </summary>
        public virtual string GetValue(string key, IStringHolderContext ctx, ref StringMeta metadata)
        {
            var match = GetMatch(key, ctx);
            if (match != null)
            {
                if (meta.hasScale)
                {
                    metadata.scale.x *= meta.scale.x;
                    metadata.scale.y *= meta.scale.y;
                }
                return match.GetValue(key, ctx);
            }
            return "";
        }

        /// <summary>
        /// Same lookup as GetValue, but the scale is neither read nor changed.
        /// </summary>
        public string GetStringValue(string key, IStringHolderContext ctx)
        {
            var match = GetMatch(key, ctx);
            if (match != null)
            {
                return match.GetStringValue(key, ctx);
            }
            return "";
        }

        /// <summary>
        /// Tries a and then b to absorb the other. Since only a compound absorbs, two plain
        /// definitions produce a new compound [a, b], while a compound gains the other definition
        /// at its end. Earlier entries win at lookup time.
        /// </summary>
        public static StringMatch Compose(string key, StringMatch a, StringMatch b)
        {
            if (a.TryAdd(key, b))
            {
                return a;
            }
            if (b.TryAdd(key, a))
            {
                return b;
            }
            return new CompoundStringMatch(key, new StringMatch[] { a, b });
        }

        private StringMeta meta;
    }

    public class CompoundStringMatch : StringMatch
    {
        StringMatch[] matches;

        /// <summary>
        /// Only the last element is checked against the earlier ones, which is where Compose places
        /// the second argument.
        /// </summary>
        public CompoundStringMatch(string key, StringMatch[] values)
            : base(new StringMeta())
        {
            matches = values;
            CheckRedefinitions(key, matches[matches.Length - 1]);
        }

        /// <summary>
        /// Logs a warning for the first earlier member equal to the added one and keeps both; since
        /// only SimpleStringMatch reports equality, two unconditional definitions of a key trigger
        /// it.
        /// </summary>
        void CheckRedefinitions(string key, StringMatch added)
        {
            var length = matches.Length;
            for (int i = 0; i < length; i++)
            {
                // Comparing references skips the added definition itself, which the constructor
                // has already placed in the array.
                if (matches[i] != added && matches[i].MatchEqual(added))
                {
                    Debug.LogWarning("Redefinition of " + key + " at line " + added.Lineno + ", first defined at line " + matches[i].Lineno);
                    break;
                }
            }
        }

        /// <summary>
        /// Grows the array by one and always accepts, putting the new definition last.
        /// </summary>
        protected override bool TryAdd(string key, StringMatch a)
        {
            CheckRedefinitions(key, a);
            var length = matches.Length;
            Array.Resize(ref matches, matches.Length + 1);
            matches[length] = a;
            return true;
        }
        /// <summary>
        /// The first member with a non-null match wins. For example, with [condition that fails,
        /// unconditional], the unconditional value is returned. The result is null when no member
        /// applies.
        /// </summary>
        public override StringValue GetMatch(string key, IStringHolderContext ctx)
        {
            var length = matches.Length;
            for (int i = 0; i < length; i++)
            {
                var v = matches[i].GetMatch(key, ctx);
                if (v != null)
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// The definition that matches applies its own scale.
        /// </summary>
        public override string GetValue(string key, IStringHolderContext ctx, ref StringMeta metadata)
        {
            // The winning member's GetMatch runs twice, once here to choose it and again inside
            // its GetValue.
            foreach (var match in matches)
            {
                if (match.GetMatch(key, ctx) != null)
                {
                    return match.GetValue(key, ctx, ref metadata);
                }
            }
            return "";
        }
    }

    public static class StringMatchParser
    {
        /// <summary>
        /// Strips the {meta} section first and then the [expr] section, returning the bare key in
        /// outId. For example, "title{s:2}[x]" gives outId "title", scale 2 and condition x. The
        /// result is null when the expression does not parse.
        /// </summary>
        public static StringMatch ParseStringMatch(string id, String value, out string outId, ParseContext ctx)
        {
            StringMeta meta;
            outId = StringMeta.ParseMeta(id, out meta);
            meta.lineno = ctx.lineno;
            StringValue sv = StringValueParser.ParseStringValue(value, ctx);
            var index = outId.IndexOf('[');
            if (index == -1)
            {
                return new SimpleStringMatch(sv, meta);
            }

            var end = outId.IndexOf(']');
            var istr = outId.Substring(index + 1, end - index - 1);
            outId = outId.Remove(index, end - index + 1);
            StringExpr expr = StringExprParser.ParseStringExpr(istr, ctx);
            if (expr != null)
            {
                return new ExprStringMatch(sv, expr, meta);
            }
            return null;
        }


        /// <summary>
        /// Unconditional definition: it always matches, and any two of them count as redefinitions
        /// of each other.
        /// </summary>
        private class SimpleStringMatch : StringMatch
        {
            public SimpleStringMatch(StringValue value, StringMeta meta) : base(meta) { this.value = value; }
            public override bool MatchEqual(StringMatch a) { return a is SimpleStringMatch; }
            public override StringValue GetMatch(string key, IStringHolderContext ctx) { return value; }
            StringValue value;
        }
        /// <summary>
        /// Conditional definition that applies only when its expression evaluates true for the key
        /// and context.
        /// </summary>
        private class ExprStringMatch : StringMatch
        {
            public ExprStringMatch(StringValue value, StringExpr expr, StringMeta meta) : base(meta) { this.value = value; this.expr = expr; }

            public override StringValue GetMatch(string key, IStringHolderContext ctx)
            {
                if (expr.Execute(key, ctx))
                {
                    return this.value;
                }
                return null;
            }

            StringValue value;
            StringExpr expr;
        }
    }

    /// <summary>
    /// A default-constructed value has scale (0,0) and hasScale false, which has no effect because
    /// scale is applied only when hasScale is set.
    /// </summary>
    [Serializable]
    public struct StringMeta
    {
        public int lineno;
        public Vector2 scale;
        public Font font;
        public bool hasScale;

        /// <summary>
        /// Reads key:value pairs. s sets both axes, and sx and sy set one axis each. Unknown keys
        /// and parts without a colon are ignored. Axes that are not given stay at 1, so "sx:2"
        /// yields (2,1).
        /// </summary>
        public StringMeta(String[] args)
        {
            lineno = 0;
            scale = Vector2.one;
            hasScale = false;
            font = null;
            var count = args.Length;
            for (var i = 0; i < count; i++)
            {
                var arg = args[i];
                var colon = arg.IndexOf(':');
                if (colon != -1)
                {
                    // Only the first two colon-separated parts are used, so "s:1:2" reads 1.
                    var argParts = arg.Split(':');
                    if (argParts.Length > 1)
                    {
                        argParts[0] = argParts[0].Trim();
                        argParts[1] = argParts[1].Trim();

                        switch (argParts[0])
                        {
                            case "s":
                                var s = TextUtility.ParseFloat(argParts[1]);
                                scale = new Vector2(s, s);
                                hasScale = true;
                                break;

                            case "sx":
                                scale.x = TextUtility.ParseFloat(argParts[1]);
                                hasScale = true;
                                break;

                            case "sy":
                                scale.y = TextUtility.ParseFloat(argParts[1]);
                                hasScale = true;
                                break;
                        }
                    }
                }
            }
        }

        static StringMeta ParseMeta(String data)
        {
            return new StringMeta(data.Split(','));
        }


        /// <summary>
        /// Removes the first {...} section from id and parses its comma-separated arguments.
        /// Without '{' the meta is the default struct and id is returned unchanged; a '{' without
        /// any '}' throws.
        /// </summary>
        public static String ParseMeta(String id, out StringMeta meta)
        {
            var index = id.IndexOf('{');
            if (index == -1)
            {
                meta = new StringMeta();
                return id;
            }
     
            var end = id.IndexOf('}');
            if (end == -1)
            {
                throw new Exception("Expected }");
            }
            var metastr = id.Substring(index + 1, end - index - 1);
            meta = ParseMeta(metastr);
            return id.Remove(index, end - index + 1);
        }
    }

    /// <summary>
    /// A node of a parsed value; GetValue just forwards to GetStringValue.
    /// </summary>
    public abstract class StringValue
    {
        protected StringValue() { }
        public string GetValue(string key, IStringHolderContext ctx)
        {
            return GetStringValue(key, ctx);
        }

        public abstract String GetStringValue(string key, IStringHolderContext ctx);
    }

    public static class StringValueParser
    {

        private class SimpleStringValue : StringValue
        {
            public String Value { get { return value; } }

            public SimpleStringValue(string value) { this.value = value; }
            public override string GetStringValue(string key, IStringHolderContext ctx) { return value; }
            string value;
        }

        /// <summary>
        /// Joins its children in order. Two or three children are concatenated directly, and longer
        /// lists go through a StringBuilder. The parsers here build it only with two or more
        /// children.
        /// </summary>
        private class CompoundStringValue : StringValue
        {
            StringValue[] values;
            public CompoundStringValue(StringValue[] values) { this.values = values; }
            public override string GetStringValue(string key, IStringHolderContext ctx)
            {
                var length = values.Length;
                if (length == 2)
                {
                    return values[0].GetStringValue(key, ctx) + values[1].GetStringValue(key, ctx);
                }
                if (length == 3)
                {
                    return values[0].GetStringValue(key, ctx) + values[1].GetStringValue(key, ctx) + values[2].GetStringValue(key, ctx);
                }
                if (length > 3)
                {
                    StringBuilder builder = new StringBuilder();
                    for (int i = 0; i < length; i++)
                    {
                        builder.Append(values[i].GetStringValue(key, ctx));
                    }
                    return builder.ToString();
                }
                return values[0].GetStringValue(key, ctx);
            }
        }

        /// <summary>
        /// A [name] placeholder filled from ctx.GetValue. A null or empty result yields the name in
        /// brackets, so an unset [count] stays "[count]" in the output.
        /// </summary>
        private class VarStringValue : StringValue
        {
            string var;
            public VarStringValue(string var) { this.var = var; }

            public override string GetStringValue(string key, IStringHolderContext ctx)
            {
                var val = ctx.GetValue(var);
                if (!string.IsNullOrEmpty(val)) {
                    return val;
                }
                return "[" + var + "]";
            }

        }

        /// <summary>
        /// A {key} reference: its contents are evaluated to get a key name, which is then resolved
        /// as a full string through the context.
        /// </summary>
        private class RefStringValue : StringValue
        {
            StringValue contents;
            Dictionary<string, string> vars;

            public RefStringValue(StringValue contents, Dictionary<string, string> vars) { this.contents = contents; this.vars = vars;}

            public override string GetStringValue(string key, IStringHolderContext ctx)
            {

                string reference = contents.GetStringValue(key, ctx);

                // Once ctx.Recursion exceeds 10, the key name is returned as it is, without being
                // resolved.
                if (ctx.Recursion > 10)
                {
                    return reference;
                }

                if (vars != null && vars.Count > 0)
                {
                    // Wraps the context so the variables written after ';' are visible while the
                    // referenced string is evaluated; without variables the same context is passed
                    // on.
                    ctx = new SuperContext(ctx, vars);
                }

                return ctx.GetString(reference, ctx);
            }
        }


        /// <summary>
        /// Reads one name=value entry from index and returns the position just past its ending
        /// comma, or the end of data. A backslash takes the next character literally, and double
        /// quotes group text that may hold commas or '='. Text before an unquoted '=' becomes the
        /// trimmed id, and what follows becomes the untrimmed value. From `a = "x,y", b=2` the
        /// first call yields id "a" and value " x,y", and the next call starts at the space before
        /// b. Without '=' the id stays empty.
        /// </summary>
        private static int ReadNextVar(out string id, out string value, string data, int index, StringBuilder builder)
        {
            id = "";
            value = "";
            // Uses the given buffer when it is non-null, clearing it first.
            builder = builder ?? new StringBuilder();
            builder.Length = 0;
            var end = data.Length;
            bool quoted = false;

            while (index < end)
            {
                char chr = data[index];
                // A backslash as the very last character is kept as literal text.
                if (chr == '\\' && index + 1 < end)
                {
                    index++;
                    chr = data[index];
                }
                else 
                {
                    if (!quoted)
                    {
                        if (chr == '"')
                        {
                            quoted = true;
                            index++;
                            continue;
                        }

                        if (chr == ',')
                        {
                            index++;
                            break;
                        }

                        if (chr == '=')
                        {
                            id = builder.ToString().Trim();
                            builder.Length = 0;
                            index++;
                            continue;
                        }
                    }
                    else if (chr == '"')
                    {
                        quoted = false;
                        index++;
                        continue;
                    }
                }
                builder.Append(chr);
                index++;
            }
            value = builder.ToString();
            return index;
        }

        /// <summary>
        /// Entries without an id are dropped, and a repeated id keeps its last value.
        /// </summary>
        private static Dictionary<String, String> MakeRefVars(String data, ParseContext ctx)
        {
            var dict = new Dictionary<string, string>();

            int index = 0;
            while (index < data.Length)
            {
                string id, var;
                index = ReadNextVar(out id, out var, data, index, ctx.buffer);
                if (!String.IsNullOrEmpty(id))
                {
                    dict[id] = var;
                }
            }

            return dict;
        }


        /// <summary>
        /// Called with index on a '{' token. It parses the following tokens as a block up to the
        /// matching '}', with nested braces handled recursively, and leaves index on that '}' so
        /// the caller's increment moves past it.
        /// </summary>
        static StringValue ParseRefValue(String[] values, ParseContext ctx, ref int index)
        {
            var sublist = new List<StringValue>();

            index = ParseStringValue(values, index + 1, ctx, sublist, true);

            if (sublist.Count > 0)
            {
                Dictionary<String, String> vars = null;
                //Check for a vars portion in the last value.
                var lastValue = sublist[sublist.Count - 1] as SimpleStringValue;

                // A ';' in the last literal piece separates the key from its variables, so
                // {greeting;name=Bob} references greeting with name set to Bob. Text after a
                // second ';' is ignored.
                if (lastValue != null && lastValue.Value.IndexOf(';') != -1)
                {
                    var splitValues = lastValue.Value.Split(';');
                    if (splitValues.Length > 1)
                    {
                        if (splitValues[0].Length > 0)
                        {
                            sublist[sublist.Count - 1] = new SimpleStringValue(splitValues[0]);
                        }
                        else
                        {
                            // When ';' starts the piece, the piece is removed, and only the
                            // earlier pieces form the key.
                            sublist.RemoveAt(sublist.Count - 1);
                        }
                        vars = MakeRefVars(splitValues[1], ctx);
                    }
                }
               
                // If no pieces remain, as in {;x=1}, the reference becomes empty text and its
                // variables are discarded.
                if (sublist.Count == 0)
                {
                    return new SimpleStringValue("");
                }
                else if (sublist.Count == 1)
                {
                    return new RefStringValue(sublist[0], vars);
                }
                else
                {
                    return new RefStringValue(new CompoundStringValue(sublist.ToArray()), vars);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only the token pattern '[', name, ']'. On success index is left on the ']' so
        /// the caller's increment moves past it, and the name is trimmed. Any other pattern returns
        /// null.
        /// </summary>
        static StringValue ParseVarValue(String[] values, ref int index)
        {
            if (index + 2 < values.Length)
            {
                if (values[index + 2] == "]")
                {
                    index = index + 1;
                    return new VarStringValue(values[index++].Trim());
                }
            }
            return null;
        }


        /// <summary>
        /// Builds one node per token. In block mode it stops at '}' and returns that index; at top
        /// level a stray '}' or ']' is kept as literal text.
        /// </summary>
        private static int ParseStringValue(String[] values, int index, ParseContext ctx, List<StringValue> result, bool isblock)
        {
            var count = values.Length;
            while (index < count)
            {
                var v = values[index];

                StringValue value;

                if (v == "{")
                {
                    value = ParseRefValue(values, ctx, ref index);
                }
                else if (v == "[")
                {
                    value = ParseVarValue(values, ref index);
                }
                else if (v == "}" && isblock)
                {
                    break;
                }
                else
                {
                    value = new SimpleStringValue(v);
                }

                if (value != null)
                {
                    result.Add(value);
                }
                else
                {
                    Debug.LogWarning("Invalid string block at line " + ctx.lineno);
                    // The raw token is kept so a malformed block shows up as literal text.
                    result.Add(new SimpleStringValue(v));
                }

                index++;
            }
            return index;
        }

        /// <summary>
        /// Only opening brackets are searched for, so text containing only ']' or '}' stays a
        /// single literal.
        /// </summary>
        static char[] SearchSeps = new char[] { '[', '{'};
        /// <summary>
        /// The capture group makes Split keep each bracket as its own token: "Hi [name]!" becomes
        /// "Hi ", "[", "name", "]", "!".
        /// </summary>
        static Regex SplitRegex = new Regex("([\\[\\{\\}\\]])");

        /// <summary>
        /// Plain text takes the fast path unchanged. Otherwise a single node is returned directly,
        /// and several nodes are wrapped in a CompoundStringValue.
        /// </summary>
        public static StringValue ParseStringValue(String value, ParseContext ctx)
        {
            if (value.IndexOfAny(SearchSeps) == -1)
            {
                return new SimpleStringValue(value);
            }

            var values = SplitRegex.Split(value);
            List<StringValue> subvalues = new List<StringValue>();
            ParseStringValue(values, 0, ctx, subvalues, false);
            
            if (subvalues.Count == 1)
            {
                return subvalues[0];
            }
            else if (subvalues.Count > 1)
            {
                return new CompoundStringValue(subvalues.ToArray());
            }
            return null;
        }
    }
}
