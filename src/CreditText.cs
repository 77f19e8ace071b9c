/*
 * Fills a credits entry with a name and a role; message entries drop the role line when the role
 * is blank.
 */
using TMPro;
using UnityEngine;

public class CreditText : MonoBehaviour
{
    [SerializeField] private TMP_Text _nameText;
    [SerializeField] private TMP_Text _roleText;

    public void Initialize(string name, string role, bool isMessage = false)
    {
        // Re-enabled up front so a role hidden by an earlier message call reappears; non-message
        // entries always show it, even when it is empty.
        _roleText.gameObject.SetActive(true);
        if (isMessage)
        {
            _nameText.text = name;
            if (!string.IsNullOrWhiteSpace(role))
            {
                _roleText.text = role;
            }
            else
            {
                _roleText.gameObject.SetActive(false);
            }
        }
        else
        {
            _nameText.text = name;
            _roleText.text = role;
        }
    }
}
