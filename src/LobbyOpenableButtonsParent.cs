/*
 * Records its world Y in Awake so ResetToOriginalYPosition can restore only Y, keeping X and Z.
 */
using UnityEngine;

public class LobbyOpenableButtonsParent : MonoBehaviour
{
	private float originalYPosition;

    void Awake()
    {
        originalYPosition = transform.position.y;
    }

    public void ResetToOriginalYPosition()
    {
        transform.position = new Vector3(transform.position.x, originalYPosition, transform.position.z);
    }
}
