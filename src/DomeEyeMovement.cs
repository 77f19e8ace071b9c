/*
 * Turns this object to face character targets, found by scanning the scene for objects whose names
 * contain char_ and that have a child called position. Start collects these children, and Update
 * turns gradually toward the current one. Every TimeToChangeTarget seconds, the target advances
 * through the list with wraparound. While no target is set, the scan repeats each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DomeEyeMovement : MonoBehaviour
{
    private void Start()
    {
        this.FindTargets();
    }

    private void Update()
    {
        this.rotateToTarget();
    }

    private void rotateToTarget()
    {
        // A target that was never found, or has been destroyed, compares equal to null in Unity,
        // so the scan runs again and rotation waits a frame.
        if (this.currentTarget == null)
        {
            this.FindTargets();
            return;
        }
        Vector3 vector = this.currentTarget.transform.position - base.transform.position;
        // MovementSpeed is in radians per second; a magnitude delta of 0 keeps the vector's length
        // unchanged.
        float maxRadiansDelta = this.MovementSpeed * Time.deltaTime;
        Vector3 forward = Vector3.RotateTowards(base.transform.forward, vector, maxRadiansDelta, 0f);
        base.transform.rotation = Quaternion.LookRotation(forward);
        this.timer += 1f * Time.deltaTime;
        // The timer only runs while a target exists, so the first switch comes TimeToChangeTarget
        // seconds after one is found.
        if (this.timer > this.TimeToChangeTarget)
        {
            this.timer = 0f;
            this.ChooseTarget();
        }
    }

    private void FindTargets()
    {
        GameObject[] array = (GameObject[])UnityEngine.Object.FindObjectsOfType(typeof(GameObject));
        for (int i = 0; i < array.Length; i++)
        {
            if (array[i].name.Contains("char_"))
            {
                Transform transform = array[i].transform.Find("position");
                if (transform != null)
                {
                    GameObject gameObject = transform.gameObject;
                    this.ready = true;
                    this.Targets.Add(gameObject);
                    // Each match overwrites the current target, so the last one found is aimed at
                    // first.
                    this.currentTarget = gameObject;
                    this.targetIndex = i;
                }
            }
        }
    }

    private void ChooseTarget()
    {
        if (this.ready)
        {
            this.targetIndex++;
            // Past the end of the list, the index wraps to the first target.
            if (this.targetIndex > this.Targets.Count - 1)
            {
                this.targetIndex = 0;
            }
            this.currentTarget = this.Targets[this.targetIndex];
        }
    }

    public float MovementSpeed = 1f;

    public float TimeToChangeTarget = 5f;

    private List<GameObject> Targets = new List<GameObject>();

    private GameObject currentTarget;

    private bool ready;

    private float timer;

    private float rotateTime;

    private float updateTimeDelaySwitch;

    private int targetIndex;
}
