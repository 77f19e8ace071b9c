/*
 * Holds a TextMeshPro text reference; Start is empty.
 */
using TMPro;
using UnityEngine;

public class LoadingIcon : MonoBehaviour
{
    private void Start()
    {
    }

    public TMP_Text text;
}
