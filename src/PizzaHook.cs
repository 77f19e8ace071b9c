/*
 * Each frame, sets the line renderer's two points to the Start and End positions so the line
 * follows both transforms.
 */
using UnityEngine;

public class PizzaHook : MonoBehaviour {
    public LineRenderer LineRenderer;
    public Transform    Start, End;

    // updates line renderer end positions
    void Update() {
        LineRenderer.SetPosition(0, Start.position);
        LineRenderer.SetPosition(1, End.position);
    }
}
