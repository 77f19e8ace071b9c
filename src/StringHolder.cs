/*
 * Holds a dictionary of localized strings keyed by name, built either by parsing raw bytes or from
 * already parsed data, and resolves a key into text plus metadata. Resolution goes through
 * StringMatch.GetValue with a context that supplies variables and lets one string look up others
 * through GetString.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Text;

using Smash.Localization;
using Smash.Localization.Strings;



public class StringHolder
{
    Dictionary<string, StringMatch> allStrings;
    public StringHolder(byte[] data)
    {
        allStrings = StringHolderParser.ParseStrings(data);
        UnityEngine.Debug.Log("found " + allStrings.Count.ToString() + " strings");
    }
    public StringHolder(ParsedTextData data)
    {
        allStrings = data.GetAllData();
        UnityEngine.Debug.Log("got " + allStrings.Count.ToString() + " pre-parsed strings");
    }
    StringMeta GetBaseMeta()
    {
        return new StringMeta(new string[0]);
    }
    IStringHolderContext savedDummyCtx; // save if it's going to be used multiple times (data never changes)
    /// <summary>
    /// A null or empty variable map gets one shared DummyContext, created on first use; any
    /// non-empty map gets a new BaseContext on each call.
    /// </summary>
    IStringHolderContext GetBaseContext(Dictionary<string, string> vars)
    {
        if (vars == null || vars.Count == 0)
        {
            if (savedDummyCtx == null)
                savedDummyCtx = new DummyContext(this);
            return savedDummyCtx;
        }
        return new BaseContext(this, vars);
    }

    class BaseContext : IStringHolderContext
    {
        StringHolder owner;
        Dictionary<string, string> vars;
        public BaseContext(StringHolder owner, Dictionary<string, string> vars)
        {
            this.owner = owner;
            this.vars = vars;
        }

        /// <summary>
        /// Both contexts report recursion depth 0 and send nested lookups back to the owning
        /// holder.
        /// </summary>
        int IStringHolderContext.Recursion => 0;

        string IStringHolderContext.GetString(string key, IStringHolderContext ctx)
        {
            return owner.GetString(key, ctx);
        }

        string IStringHolderContext.GetValue(string key)
        {
            // A variable missing from the map yields an empty string, the same result DummyContext
            // gives for every key.
            if (vars.TryGetValue(key, out var val))
                return val;
            return "";
        }

        bool IStringHolderContext.HasValue(string key)
        {
            return vars.ContainsKey(key);
        }
    }

    class DummyContext : IStringHolderContext
    {
        StringHolder owner;
        public DummyContext(StringHolder owner) {
            this.owner = owner;
        }

        int IStringHolderContext.Recursion => 0;

        string IStringHolderContext.GetString(string key, IStringHolderContext ctx)
        {
            return owner.GetString(key, ctx);
        }

        string IStringHolderContext.GetValue(string key)
        {
            return "";
        }

        bool IStringHolderContext.HasValue(string key)
        {
            return false;
        }
    }

    string GetString(string key, IStringHolderContext ctx)
    {
        // Unknown keys give an empty string here with no warning, unlike GetFullString.
        if (allStrings.TryGetValue(key, out var found))
            return found.GetStringValue(key, ctx);
        return "";
    }

    public OutString GetFullString(string key, Dictionary<string, string> vars = null)
    {
        if (allStrings.TryGetValue(key, out var found))
        {
            // Meta starts as a StringMeta over an empty array and is passed by ref, so the match
            // can change it while producing the text.
            OutString str = new OutString();
            str.meta = GetBaseMeta();
            str.text = found.GetValue(key, GetBaseContext(vars), ref str.meta);
            return str;
        }
        else
        {
            // A missing key logs a warning and returns a default OutString with no text set.
            UnityEngine.Debug.LogWarning("String not found: " + key);
            return new OutString();
        }
    }

    public struct OutString
    {
        public string text;
        public StringMeta meta;
    }
}
