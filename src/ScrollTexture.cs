/*
 * Scrolls the renderer's main texture offset by the set speeds per second. An axis is set back to
 * 0 once its offset passes 1; for example, a speed of 0.5 wraps after about two seconds.
 */
using UnityEngine;

public class ScrollTexture : MonoBehaviour 
{

    public float moveTextureSpeedX;
    public float moveTextureSpeedY;

    float moveX;
    float moveY;

    void Update () 
    {
        moveX = moveTextureSpeedX * Time.deltaTime + moveX;
        moveY = moveTextureSpeedY * Time.deltaTime + moveY;
        if (moveX > 1)
            moveX = 0;
        if (moveY > 1)
            moveY = 0;

        GetComponent<Renderer>().material.mainTextureOffset = new Vector2(moveX, moveY);
    }
}
