/*
 * Defines an empty PropertyAttribute subclass and a component whose two string fields carry it;
 * the attribute itself holds no data.
 */
using UnityEngine;

namespace Melvorio
{
    public class LocalizationAttribute : PropertyAttribute
    {
    }
    public class TestLocalizationProperty : MonoBehaviour
    {
        [LocalizationAttribute]
        public string test;
        [LocalizationAttribute]
        public string test2;
    }
}
