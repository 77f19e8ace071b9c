/*
 * Writes the build label into the attached Text at Start. The static getters report the version
 * string and the region flag from fixed static fields.
 */
using UnityEngine;
using UnityEngine.UI;

public class BuildUtils : MonoBehaviour
{
    static string versionText = "12785";
    static bool useVersion = false;
    static bool isEuropean = false;
    Text versionTextFld;

    void Start()
    {
        versionTextFld = GetComponent<Text>();
        versionTextFld.text = GetBuildVersionText();
    }

    public static string GetBuildVersionText()
    {
        if (useVersion)
            return "V:0.2." + versionText;

        else
            return "";
    }

    public static bool isEuropeanVersion()
    {
        return isEuropean;
    }
}
