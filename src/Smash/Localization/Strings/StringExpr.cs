/*
 * Parses expression text into a tree of StringExpr nodes and evaluates that tree against an
 * IStringHolderContext. TokenizeExpr splits the text into constants, operators and parentheses.
 * The private ParseStringExpr then runs a shunting-yard pass with one stack of pending operators
 * and one of built nodes, calling PopOperand to fold each operator into a node. The public
 * ParseStringExpr joins the two steps and turns any failure into a logged warning and a null
 * result. Each node gives a string through GetValue and a truth value through Execute, where a
 * string counts as true when it is non-empty.
 */
using System;
using UnityEngine;

namespace Smash.Localization.Strings
{
    public static class StringExprParser
    {
        /// <summary>
        /// The operator characters, without parentheses, so the operator check in the parse step
        /// never matches a parenthesis.
        /// </summary>
        private static char[] OpSearch = new char[]{'+', '&', '=', '!', '~', '|'};
        /// <summary>
        /// op is true only for real operators. Constants and parentheses carry op false and prec 0,
        /// which is what stops operator popping at a '('. Only parentheses carry rtl true with op false.
        /// </summary>
        private struct ExprTok
        {
            public string value;
            public int prec;
            public bool op;
            /// <summary>
            /// For '!' this makes it right-associative: an incoming '!' pops only operators of
            /// strictly higher precedence, so !!$a nests both nots.
            /// </summary>
            public bool rtl;
            public ExprTok(string value, int prec, bool op, bool rtl)
            {
                this.value = value;
                this.prec = prec;
                this.op = op;
                this.rtl = rtl;
            }
        }

        //Attempt to tokenize a string expression into something that can actually be parsed. This does NOT build the tree,
        //or simplify at all. It just converts a string into tokens.
        private static ExprTok[] TokenizeExpr(string str, System.Text.StringBuilder builder)
        {
            bool quoteMode = false;
            // Set by a quote, so that an empty quoted pair still makes an (empty) token.
            bool quoted = false;
            var res = new System.Collections.Generic.List<ExprTok>();
            // With a null builder a new one is made; a given builder, such as ctx.buffer from the
            // public overload, is emptied next and its old contents are lost.
            builder = builder ?? new System.Text.StringBuilder();
            builder.Length = 0;
            for(int i = 0; i < str.Length; i++)
            {
                char current = str[i];
                //In quote mode, the only things that matter are finding another quote and handling escape.
                //Everything else is ignored.
                if(quoteMode)
                {
                    switch(current)
                    {
                        case '"':
                            quoteMode = false;
                            break;
                        case '\\':
                            // A backslash takes the next character literally, so \" keeps a quote
                            // inside quoted text; a backslash as the very last character is kept
                            // itself.
                            if(i + 1 < str.Length)
                            {
                                current = str[++i];
                            }
                            builder.Append(current);
                            break;
                        default:
                            builder.Append(current);
                            break;
                    }
                }
                else
                {
                    //Search for operators AND quotes; when we find one, flush the builder
                    switch(current)
                    {
                        // Quotes do not end a token. Quoted text joins what sits next to it and is
                        // trimmed at the next flush; an empty pair alone is an empty constant.
                        case '"':
                        quoteMode = true;
                        quoted = true;
                        break;

                        case '(': case '+': case '&': case '=': case '!': case '~': case '|':
                        case ')':
                        {
                            // For $a = b & c, $a is flushed at '=' and b at '&', and c is left for
                            // the final flush after the loop.
                            string value = builder.ToString().Trim();
                            if(value.Length > 0 || quoted)
                                res.Add(new ExprTok(value, 0, false, false)); //Constants can't be an operator
                            builder.Length = 0;
                            quoted = false;
                            //It's also an operator
                            string op = new string(current, 1);
                            if(current != '(' && current != ')')
                            {
                                // Every operator token is a single character, which the parse step
                                // relies on when it checks arg.Length == 1.
                                res.Add(new ExprTok(op, PrecForOp(op), true, RtlForOp(op)));
                            }
                            else
                            {
                                // A quoted "(" instead becomes a constant with rtl false, so the
                                // parser never mistakes it for a parenthesis.
                                res.Add(new ExprTok(op, 0, false, true));
                            }
                        }
                        break;
                        
                        default:
                            builder.Append(current);
                            break;
                    }
                }
            }
            
            //The very end also needs to be flushed
            string lastValue = builder.ToString().Trim();
            // Empty or all-space input with no quotes yields no tokens, which the parser then
            // reports as an invalid expression.
            if(lastValue.Length > 0 || quoted)
            {
                res.Add(new ExprTok(lastValue, 0, false, false));
            }
            return res.ToArray();
        }

        //Lower precedence means more likely to get parsed last. That means the higher precedence goes in the last nodes
        //of the tree, so they are parsed FIRST.
        private static int PrecForOp(string tok)
        {
            switch(tok)
            {
                case "|": return 1; //or
                case "&": return 2; //and
                case "=": case "~": return 3; //eq/neq
                case "+": return 4; //add
                case "!": return 5; //not -- higher than normal ops
            }
            // The tokenizer only calls this with the six operator characters, all of which are
            // matched above.
            return 0;
        }

        /// <summary>
        /// Only '!' is right-associative; it is also the only operator that takes a single operand.
        /// </summary>
        private static bool RtlForOp(string tok)
        {
            switch(tok)
            {
                case "!": return true;
            }
            return false;
        }
        
        /// <summary>
        /// Builds the node for a two-operand operator; '!' never reaches here because PopOperand
        /// handles it. An unknown operator is logged and built as concatenation.
        /// </summary>
        private static StringExpr MakeBinStringExpr(string op, StringExpr a1, StringExpr a2)
        {
            switch(op)
            {
                case "+": return new AddStringExpr(a1, a2);
                case "=": return new CompStringExpr(a1, a2);
                case "~": return new CompNoCaseStringExpr(a1, a2);
                case "&": return new AndStringExpr(a1, a2);
                case "|": return new OrStringExpr(a1, a2);
            }
            Debug.LogError("Unknown operator: " + op);
            return new AddStringExpr(a1, a2);
        }

        private static void PopOperand(ExprTok op, System.Collections.Generic.Stack<StringExpr> exprStack)
        {
            // '!' takes one operand and all others take two. The right operand is popped first so
            // order is kept. Too few operands, as in = $a, makes Stack.Pop throw
            // InvalidOperationException, which the parse reports as an invalid expression.
            if(op.value == "!")
            {
                var right = exprStack.Pop();
                exprStack.Push(new NotStringExpr(right));
            }
            else
            {
                var right = exprStack.Pop();
                var left = exprStack.Pop();
                exprStack.Push(MakeBinStringExpr(op.value, left, right));
            }
        }

        /// <summary>
        /// Constants and $values go straight onto exprStack, while operators wait on operStack
        /// until an operator of lower precedence, a ')' or the end forces them out. Trace for $a =
        /// x &amp; !$b: $a and x are pushed and = waits; &amp; has lower precedence, so = folds
        /// into ($a = x); ! is pushed over &amp;; $b is pushed; at the end ! folds $b and &amp;
        /// joins both sides, giving ($a = x) &amp; !$b.
        /// </summary>
        private static StringExpr ParseStringExpr(ExprTok[] args, ParseContext ctx)
        {
            System.Collections.Generic.Stack<ExprTok> operStack = new System.Collections.Generic.Stack<ExprTok>();
            System.Collections.Generic.Stack<StringExpr> exprStack = new System.Collections.Generic.Stack<StringExpr>();

            for(int i = 0; i < args.Length; i++)
            {
                var tok = args[i];
                string arg = tok.value;

                //Push if it's open
                if(arg == "(" && !tok.op && tok.rtl)
                {
                    operStack.Push(tok);
                    continue;
                }

                //Collapse down when we hit close
                if(arg == ")" && !tok.op && tok.rtl)
                {
                    // Folds operators back to the nearest '(' and then discards that '('.
                    while(operStack.Count > 0)
                    {
                        var op = operStack.Pop();
                        if(!op.op && op.value == "(") break;
                        PopOperand(op, exprStack);
                    }
                    continue;
                }

                //Otherwise, pop operators of higher/equal precedence until we encounter a lower one, then push this
                //(values/constants are just pushed directly to the expression stack)
                if(tok.op && arg.Length == 1 && arg.IndexOfAny(OpSearch) != -1)
                {
                    while(operStack.Count > 0)
                    {
                        var op = operStack.Peek();
                        // Left-associative operators also pop on equal precedence, so a + b + c
                        // folds as (a + b) + c.
                        if(op.op && ((tok.rtl && tok.prec < op.prec)
                            || (!tok.rtl && tok.prec <= op.prec)))
                        {
                            ExprTok o = operStack.Pop();
                            PopOperand(o, exprStack);
                        }
                        else
                        {
                            break;
                        }
                    }
                    operStack.Push(tok);
                    continue;
                }
                
                // Quotes are gone by this point, so quoted text that starts with '$' also becomes
                // a value lookup, with the '$' stripped from the key.
                if(arg.IndexOf('$') == 0)
                    exprStack.Push(new ValueStringExpr(arg.Substring(1)));
                else
                    exprStack.Push(new ConstStringExpr(arg));
            }

            // Any '(' still here had no matching ')'; its op false marks it as a parenthesis.
            while(operStack.Count > 0)
            {
                var op = operStack.Pop();
                if(!op.op)
                {
                    Debug.LogWarning("Mismatched parentheses at line " + ctx.lineno);
                    return null;
                }
                PopOperand(op, exprStack);
            }

            // Leftover or missing operands end here: a (b) leaves two nodes and empty input leaves
            // none.
            if(exprStack.Count != 1)
            {
                Debug.LogWarning("Invalid expression at line " + ctx.lineno);
                return null;
            }

            return exprStack.Pop();
        }

        /// <summary>
        /// Returns the root node, or null after a logged warning when the expression is malformed.
        /// The tokenizer overwrites ctx.buffer, so callers must copy out any text still held there
        /// before calling.
        /// </summary>
        public static StringExpr ParseStringExpr(string expr, ParseContext ctx)
        {
            //Have to tokenize the string into distinct strings, accounting for parentheses,
            //string and value expressions, etc. so I can send it to the parser function
            try
            {
                return ParseStringExpr(TokenizeExpr(expr, ctx.buffer), ctx);
            }
            catch(InvalidOperationException)
            {
                Debug.LogWarning("Invalid expression at line " + ctx.lineno);
                return null;
            }
        }
        
        /// <summary>
        /// A literal string; it is true when non-empty, so "" is false and "0" is true.
        /// </summary>
        private class ConstStringExpr : StringExpr
        {
            private string value;
            public ConstStringExpr(string value)
            {
                this.value = value;
            }
            public override string GetValue(string key, IStringHolderContext ctx)
            {
                return value;
            }
            public override bool Execute(string key, IStringHolderContext ctx)
            {
                return !string.IsNullOrEmpty(value);
            }
            public override string Print()
            {
                return "\"" + value + "\"";
            }
        }
        
        /// <summary>
        /// Looks up its own key in the context on every evaluation and ignores the key argument, so
        /// a node always reads the same variable.
        /// </summary>
        private class ValueStringExpr : StringExpr
        {
            private string key;
            public ValueStringExpr(string key)
            {
                this.key = key;
            }
            public override string GetValue(string key, IStringHolderContext ctx)
            {
                return ctx.GetValue(this.key);
            }
            public override bool Execute(string key, IStringHolderContext ctx)
            {
                // A variable whose value is null or empty counts as false.
                return !string.IsNullOrEmpty(ctx.GetValue(this.key));
            }
            public override string Print()
            {
                return "$" + key;
            }
        }
        
        /// <summary>
        /// Compares the text of both sides with the ordinal, case-sensitive string.Equals: with a =
        /// "Yes", $a = yes is false while $a ~ yes is true.
        /// </summary>
        private class CompStringExpr : StringExpr
        {
            private StringExpr a, b;
            public CompStringExpr(StringExpr a, StringExpr b)
            {
                this.a = a; this.b = b;
            }
            public override string GetValue(string key, IStringHolderContext ctx)
            {
                // The result as a word, so ($a = x) = true compares text; being non-empty, "false"
                // still reads as true to Execute once + concatenates it.
                if(Execute(key, ctx))
                    return "true";
                return "false";
            }
            public override bool Execute(string key, IStringHolderContext ctx)
            {
                return a.GetValue(key, ctx).Equals(b.GetValue(key, ctx));
            }
            public override string Print()
            {
                return PrintBinOp(a, b, "=");
            }
        }
        
        private class CompNoCaseStringExpr : StringExpr
        {
            private StringExpr a, b;
            public CompNoCaseStringExpr(StringExpr a, StringExpr b)
            {
                this.a = a; this.b = b;
            }
            public override string GetValue(string key, IStringHolderContext ctx)
            {
                if(Execute(key, ctx))
                    return "true";
                return "false";
            }
            public override bool Execute(string key, IStringHolderContext ctx)
            {
                // The invariant culture keeps the result independent of the machine's culture
                // settings.
                return a.GetValue(key, ctx).Equals(b.GetValue(key, ctx), StringComparison.InvariantCultureIgnoreCase);
            }
            public override string Print()
            {
                return PrintBinOp(a, b, "~");
            }
        }
        
        /// <summary>
        /// Concatenation: with a = "Hi", $a + "!" gives "Hi!", which is true because it is
        /// non-empty.
        /// </summary>
        private class AddStringExpr : StringExpr
        {
            private StringExpr a, b;
            public AddStringExpr(StringExpr a, StringExpr b)
            {
                this.a = a; this.b = b;
            }
            public override string GetValue(string key, IStringHolderContext ctx)
            {
                return a.GetValue(key, ctx) + b.GetValue(key, ctx);
            }
            public override bool Execute(string key, IStringHolderContext ctx)
            {
                return !string.IsNullOrEmpty(GetValue(key, ctx));
            }
            public override string Print()
            {
                return PrintBinOp(a, b, "+");
            }
        }
        
        private class NotStringExpr : StringExpr
        {
            private StringExpr a;
            public NotStringExpr(StringExpr a)
            {
                this.a = a;
            }
            public override string GetValue(string key, IStringHolderContext ctx)
            {
                if(Execute(key, ctx))
                    return "true";
                return "false";
            }
            public override bool Execute(string key, IStringHolderContext ctx)
            {
                // Negates the operand's truth, so !"" is true and !$a is true when a is empty.
                return !a.Execute(key, ctx);
            }
            public override string Print()
            {
                return "!(" + a.Print() + ")";
            }
        }
        
        private class AndStringExpr : StringExpr
        {
            private StringExpr a, b;
            public AndStringExpr(StringExpr a, StringExpr b)
            {
                this.a = a; this.b = b;
            }
            public override string GetValue(string key, IStringHolderContext ctx)
            {
                if(Execute(key, ctx))
                    return "true";
                return "false";
            }
            public override bool Execute(string key, IStringHolderContext ctx)
            {
                // && short-circuits, so b is not evaluated when a is false.
                return a.Execute(key, ctx) && b.Execute(key, ctx);
            }
            public override string Print()
            {
                return PrintBinOp(a, b, "&");
            }
        }
        
        private class OrStringExpr : StringExpr
        {
            private StringExpr a, b;
            public OrStringExpr(StringExpr a, StringExpr b)
            {
                this.a = a; this.b = b;
            }
            public override string GetValue(string key, IStringHolderContext ctx)
            {
                if(Execute(key, ctx))
                    return "true";
                return "false";
            }
            public override bool Execute(string key, IStringHolderContext ctx)
            {
                // || skips b when a is already true.
                return a.Execute(key, ctx) || b.Execute(key, ctx);
            }

            public override string Print()
            {
                return PrintBinOp(a, b, "|");
            }
        }
    }

    /// <summary>
    /// Base of every expression node. GetValue gives the node's text, Execute its truth value and
    /// Print a debug form in which each operand of a binary operator is wrapped in parentheses.
    /// </summary>
    public abstract class StringExpr
    {
        /// <summary>
        /// key is passed down the tree unchanged; none of the node types above read it.
        /// </summary>
        public abstract string GetValue(string key, IStringHolderContext ctx);
        public abstract bool Execute(string key, IStringHolderContext ctx);
        public abstract string Print();
        protected static string PrintBinOp(StringExpr a, StringExpr b, string op)
        {
            // For $a = x this gives ($a) = ("x").
            return "(" + a.Print() + ") " + op + " (" + b.Print() + ")";
        }
    }
}
