// The game's data assets that Unity would load from its Resources folder, built here from the files that the game
// ships under src/Resources: one LocalizationLanguage and its text a file of src/Resources/Languages.
using System;
using System.IO;
using System.Linq;
using Melvorio;
using UnityEngine;
using UnityStandIn;

namespace Host
{
    public static class GameData
    {
        public static void Register()
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", "Languages");
            var files = ScriptableObject.CreateInstance<LocalizeFiles>();
            files.languages = Directory.GetFiles(folder, "*.txt").OrderBy(f => f).Select(f =>
            {
                var lang = ScriptableObject.CreateInstance<LocalizationLanguage>();
                lang.name = Path.GetFileNameWithoutExtension(f);
                Player.RegisterResource("Languages/" + lang.name, lang);
                return new LocalizeFiles.Language
                {
                    lang = lang, scriptName = lang.name, langFiles = new[] { new TextAsset(File.ReadAllText(f)) }
                };
            }).ToArray();
            Player.RegisterResource("LocalizeFiles", files);
        }
    }
}
