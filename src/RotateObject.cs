/*
 * Spins the object every frame by per-axis speeds in degrees per second, scaled by frame time.
 */
using UnityEngine;

public class RotateObject : MonoBehaviour
{
    private void Update()
    {
        base.transform.Rotate(new Vector3(this.rotationSpeedX, this.rotationSpeedY, this.rotationSpeedZ) * Time.deltaTime);
    }

    public float rotationSpeedZ;

    public float rotationSpeedX;

    public float rotationSpeedY = 20f;
}
