/*
 * Reads a line-based text of entries, each written as id: value, into a dictionary of StringMatch.
 * ParseStrings alternates between ReadToNextLine, which skips blank space and '#' comments, and
 * ReadLine, which reads the id up to ':' and the value up to the line end and passes both to
 * StringMatchParser.ParseStringMatch. Entries that share a key are merged with
 * StringMatch.Compose. A "# META newline X" comment changes the character that values use to mark
 * a line break. ParseContext carries the line counter, that marker, a reused buffer and the result
 * through every call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Smash.Localization.Strings
{
    public class StringHolderParser
    {
        /// <summary>
        /// At a '\n' it is consumed and counted only when skipNewlines is set; otherwise the skip
        /// stops with the '\n' unread, so an empty value ends at its own line end.
        /// </summary>
        private static void SkipLeadingWhitespace(StreamReader reader, ParseContext ctx, bool skipNewlines)
        {
            int c;
            while((c = reader.Peek()) != -1)
            {
                char cc = (char)c;
                if(cc == '\n')
                {
                    if(skipNewlines)
                        ctx.lineno++;
                    else
                        return;
                }
                else if(!Char.IsWhiteSpace(cc))
                {
                    return;
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Appends characters until token, which is consumed but not appended (returns true), or
        /// until a '\n' or end of input (returns false, '\n' consumed). Unless ignoreBlocks is set,
        /// a recursive call copies (), [] or {} blocks whole so a token inside them doesn't count:
        /// a(b:c): reads as the id a(b:c).
        /// </summary>
        private static bool ReadLineUntilToken(StreamReader reader, char token, StringBuilder result, bool ignoreBlocks)
        {
            int c;
            while((c = reader.Read()) != -1)
            {
                char current = (char)c;
                if(current == token || current == '\n')
                {
                    if(current == token)
                        return true;
                    else
                        break;
                }
                if(!ignoreBlocks)
                {
                    switch(current)
                    {
                        //If we find an open block character, read until its end
                        case '(': case '[': case '{':
                        {
                            char blockEnd = ')';
                            if(current == '[')
                                blockEnd = ']';
                            else if(current == '{')
                                blockEnd = '}';
                            result.Append(current);
                            ReadLineUntilToken(reader, blockEnd, result, false);
                            // The inner call consumes the closer, so it is appended here to keep
                            // the text intact.
                            result.Append(blockEnd);
                            continue;
                        }
                    }
                }
                result.Append(current);
            }
            return false;
        }

        //reads in a string ID from [\n]whitespace...id:
        private static string ReadStringId(StreamReader reader, ParseContext ctx)
        {
            SkipLeadingWhitespace(reader, ctx, false);

            StringBuilder builder = ctx.buffer;
            builder.Length = 0;
            // Spaces before ':' are kept, so id : value gives an id with a trailing space.
            if(!ReadLineUntilToken(reader, ':', builder, false))
                throw new Exception("Expected :");

            return builder.ToString();
        }

        //Reads in the string value of a string ID from whitespace...value[\n]
        private static string ReadStringValue(StreamReader reader, ParseContext ctx)
        {
            SkipLeadingWhitespace(reader, ctx, false);

            StringBuilder builder = ctx.buffer;
            builder.Length = 0;
            // With ignoreBlocks, brackets are plain text in values and the whole rest of the line
            // is taken.
            ReadLineUntilToken(reader, '\n', builder, true);
            // A file with CRLF line ends leaves the '\r' before the '\n'.
            if (builder.Length > 0 && builder[builder.Length - 1] == '\r')
            {
                builder.Length--;
            }
            // With the default '|' marker, Hi|there becomes two lines.
            builder.Replace(ctx.newline, '\n');
            
            return builder.ToString();
        }

        //Read in a single string and add it to the result
        private static void ReadLine(StreamReader reader, ParseContext ctx)
        {
            //read two things from the reader: ident and value
            string id = ReadStringId(reader, ctx);
            string value = ReadStringValue(reader, ctx);
            //count the newline here (since the value reader is not supposed to stop at a newline)
            ctx.lineno += 1;
            string color;
            StringMatch match = StringMatchParser.ParseStringMatch(id, value, out color, ctx);
            if(match != null)
            {
                //If there's already a match with the same ID we combine with it,
                //so we get the sum of all strings with the same ID
                StringMatch general;
                // A repeated key is folded with Compose, with the earlier entry passed first.
                if(ctx.result.TryGetValue(color, out general))
                {
                    ctx.result[color] = StringMatch.Compose(color, general, match);
                }
                else
                {
                    ctx.result[color] = match;
                }
            }
            else
            {
                // lineno already counts this line, so the number reported is 1-based.
                Debug.LogWarning("At line " + ctx.lineno + ": Invalid string");
            }
        }
        
        //Comments are always considered to be at the start of a "line" even if there's whitespace before it
        //because whitespace's handling also counts lineno
        private static void ReadComment(StreamReader reader, ParseContext ctx)
        {
            // Counted up front because this method consumes the comment's own line end, by Read or
            // by ReadLine.
            ctx.lineno++;
            //Pull until there's actual data
            int c;
            while((c = reader.Peek()) != -1)
            {
                char cc = (char)c;
                if(cc == '\n')
                {
                    reader.Read();
                    return;
                }
                if(!Char.IsWhiteSpace(cc)) break;
                reader.Read();
            }
            string line = reader.ReadLine();
            //Handle comments for newlines or other metadata
            if(line != null && line.IndexOf("META") == 0)
            {
                // Split on single spaces: # META newline ^ makes '^' the line-break marker for
                // each value read after it.
                string[] keyvalue = line.Split(new char[]{' '});
                if(keyvalue.Length > 1)
                {
                    switch(keyvalue[1])
                    {
                        case "newline":
                            if(keyvalue.Length > 2)
                            {
                                ctx.newline = keyvalue[2][0];
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Skips whitespace and whole comment lines, counting line ends; returns true with the
        /// reader on the first character of the next entry, or false at end of input.
        /// </summary>
        private static bool ReadToNextLine(StreamReader reader, ParseContext ctx)
        {
            int c;
            while((c = reader.Peek()) != -1)
            {
                char cc = (char)c;
                if(Char.IsWhiteSpace(cc))
                {
                    if(cc == '\n') ctx.lineno++;
                    reader.Read();
                }
                else if(cc == '#')
                {
                    reader.Read(); //Discard the '#'
                    ReadComment(reader, ctx);
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any exception, such as "Expected :" from a line without a colon, is rethrown with the
        /// current line number in its message.
        /// </summary>
        public static Dictionary<string, StringMatch> ParseStrings(StreamReader reader)
        {
            Dictionary<string, StringMatch> result = new Dictionary<string, StringMatch>();
            ParseContext ctx = new ParseContext();
            try
            {
                ctx.result = result;
                while(ReadToNextLine(reader, ctx))
                {
                    ReadLine(reader, ctx);
                }
                return result;
            }
            catch(Exception e)
            {
                throw new Exception("At line " + ctx.lineno + ": " + e + "\n" + e.StackTrace);
            }
        }
        
        /// <summary>
        /// StreamReader decodes as UTF-8 unless a byte order mark names another encoding; both
        /// streams are disposed before returning.
        /// </summary>
        public static Dictionary<string, StringMatch> ParseStrings(byte[] data)
        {
            using (MemoryStream dstream = new MemoryStream(data))
            using (StreamReader dreader = new StreamReader(dstream))
            {
                return ParseStrings(dreader);
            }
        }
    }
    
    /// <summary>
    /// State shared by one parse: the line counter, the line-break marker, a reused StringBuilder
    /// and the dictionary being filled.
    /// </summary>
    public class ParseContext
    {
        public int lineno = 0;
        public char newline = '|';
        public StringBuilder buffer = new StringBuilder();
        public List<StringValue> valueBuffer = new List<StringValue>();
        public Dictionary<string, StringMatch> result = null;
    }
}
