/*
 * Stores parsed localization text as assets. ParsingData gathers key and text pairs through Read,
 * and Apply writes them into a ParsedTextData's private match array. GetAllData turns that array
 * into a lookup by key, and each match returns its fixed text whatever key or context is asked.
 */
using Smash.Localization.Strings;
using System;
using System.Collections.Generic;
using UnityEngine;

#region Assets
public class ImportedTexts : ScriptableObject {
    public ParsedTextData[] importedTexts;
}

public class ParsedTextData : ScriptableObject 
{
    [Serializable]
    public class ParsedValue : StringValue
    {
        public string value;
        public ParsedValue(string value) { this.value = value; }

        /// <summary>
        /// Returns the stored text; the key and context arguments play no part.
        /// </summary>
        public override string GetStringValue(string key, IStringHolderContext ctx)
            => value;
    }

    [Serializable]
    public class ParsedStringMatch : StringMatch
    {
        public string key;
        public ParsedValue value;
        public ParsedStringMatch(string key, StringMeta meta, ParsedValue value) : base(meta) { this.key = key; this.value = value; }   

        public override StringValue GetMatch(string key, IStringHolderContext ctx)
            => value;
    }

    [SerializeField]
    private string _langName;
    public string LangName { 
        get => _langName;
        set => _langName = value;
    }

    [SerializeField]
    private ParsedStringMatch[] _matches;
    public void SetData(ParsingData data) 
        => data.Apply(this);

    /// <summary>
    /// _matches must already be set, by SetData or by serialization, because its Length is read. A
    /// repeated key keeps its last entry: Read("a","x") then Read("a","y") maps "a" to the match
    /// holding "y".
    /// </summary>
    public Dictionary<string, StringMatch> GetAllData() 
    {
        var size = _matches.Length;
        var list = new Dictionary<string, StringMatch>(size);

        for (int i = 0; i < size; i++) 
        {
            var match = _matches[i];
            list[match.key] = match;

        }
        return list; 
    }


    /// <summary>
    /// Value wrapper
    /// </summary>
    public class ParsingData 
    {
        private List<ParsedStringMatch> matches;

        public ParsingData(int expected) 
        {
            this.matches = new(expected);
        }

        public void Read(string key, string line)
        {
            // Each entry gets the default StringMeta.
            matches.Add(new(key, default, new(line)));
        }
        
        public void Apply(ParsedTextData data) 
        {
            data._matches = matches.ToArray();
        }
    }
}
#endregion
