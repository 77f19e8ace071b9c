/*
 * While isShaking is set, moves the object each frame by at most shake_speed × deltaTime toward a
 * random point within one unit of the position it had at Start.
 */
using UnityEngine;

public class BgShake : MonoBehaviour {
    public float shake_speed;
    public float shake_intensity;
    public bool isShaking = true;
    public Vector3 originPosition;
	// Use this for initialization
	void Start () {
        originPosition = transform.position;
    }
	
	// Update is called once per frame
	void Update () {
        if (isShaking)
        {
            var step = shake_speed * Time.deltaTime;
          
            transform.position = Vector3.MoveTowards(transform.position, originPosition + Random.insideUnitSphere, step);
        }
		
	}
}
