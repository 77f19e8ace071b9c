/*
 * Empty MonoBehaviour with no fields and no behaviour of its own.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Melvorio
{
    public class DebugHUD : MonoBehaviour
    {
    }
}
