/*
 * Sets up a credits header that shows either a company-style name, optionally with a role, or one
 * plain line; both overloads hide all three texts first so only the chosen layout stays visible.
 */
using TMPro;
using UnityEngine;

public class HeaderText : MonoBehaviour
{
    [SerializeField] private TMP_Text _companyText;
    [SerializeField] private TMP_Text _roleText;
    [SerializeField] private TMP_Text _normalText;

    public void Initialize(string name, bool isCompany)
    {
        _companyText.gameObject.SetActive(false);
        _roleText.gameObject.SetActive(false);
        _normalText.gameObject.SetActive(false);

        if (isCompany)
        {
            _companyText.gameObject.SetActive(true);
            _companyText.text = name;
        }
        else
        {
            _normalText.gameObject.SetActive(true);
            _normalText.text = name;
        }
    }

    public void Initialize(string name, string role, bool isCompany)
    {
        _companyText.gameObject.SetActive(false);
        _normalText.gameObject.SetActive(false);
        _roleText.gameObject.SetActive(false);

        if (isCompany)
        {
            _companyText.gameObject.SetActive(true);
            // Company headers with a role show the name and the role in separate text objects.
            _roleText.gameObject.SetActive(true);
            _companyText.text = name;
            _roleText.text = role;
        }
        else
        {
            _normalText.gameObject.SetActive(true);
            // Plain headers merge both values into one line, e.g. "Studio" and "Art" become
            // "Studio - Art".
            _normalText.text = name + " - " + role;
        }
    }
}
