/*
 * Editor-set list of tutorial slides. Each slide has title and text localization keys, a texture
 * path, and, for each of three platforms, a flag paired with alternative localization text. The
 * class holds data only.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    [CreateAssetMenuAttribute(fileName = "TutorialMetaData", menuName = "ScriptableObjects/TutorialMetaData", order = 1000)]
    public class TutorialMetaData : ScriptableObject
    {
        [System.Serializable]
        public class SlideMetaData
        {
            public string id;
            [Localization]
            public string localizationTitle;
            [Localization]
            public string localizationText;
            public string texturePath;

            public bool psAlternative;
            [Localization]
            public string psLocalizationText;

            public bool xboxAlternative;
            [Localization]
            public string xboxLocalizationText;

            public bool nsAlternative;
            [Localization]
            public string nsLocalizationText;
        }

        public SlideMetaData[] slideMetaData;
    }
}
