/*
 * Cycles a screen animator between a logo clip and a shuffled run of other clips. Start shuffles
 * the five-entry order and plays the logo. Update advances whenever the animator reaches a state
 * named FinishedAnimation. Once the logo has shown long enough, Update reshuffles, rewinds
 * orderIndex and plays the transition. Animations must hold at least five names, since the order
 * values index it.
 */
using System;
using UnityEngine;

public class AlienShipScreenBehaviour : MonoBehaviour
{
    private void Start()
    {
        this.animator = base.GetComponent<Animator>();
        // The first logo waits the full maximum; later logo waits are random.
        this.logoSecondsWait = this.LogoMaxDuration;
        this.currentOrder = this.ChooseNewOrder(this.currentOrder);
        this.animator.Play(this.LogoAnimation, -1, 0f);
    }

    private void Update()
    {
        if (this.animator.GetCurrentAnimatorStateInfo(0).IsName("FinishedAnimation"))
        {
            this.orderIndex++;
            if (this.orderIndex >= this.currentOrder.Length)
            {
                this.animator.Play(this.LogoAnimation, -1, 0f);
                // Integer Random.Range excludes its upper bound, so with Min 3 and Max 6 the wait
                // is 3, 4 or 5 seconds.
                this.logoSecondsWait = UnityEngine.Random.Range(this.LogoMinDuration, this.LogoMaxDuration);
                return;
            }
            this.animator.Play(this.Animations[this.currentOrder[this.orderIndex]], -1, 0f);
            return;
        }
        else if (this.animator.GetCurrentAnimatorStateInfo(0).IsName(this.LogoAnimation))
        {
            this.timer += 1f * Time.deltaTime;
            if (this.timer > this.logoSecondsWait)
            {
                this.timer = 0f;
                this.currentOrder = this.ChooseNewOrder(this.currentOrder);
                // Set to -1 so that the increment after the transition finishes lands on index 0.
                this.orderIndex = -1;
                this.animator.Play(this.TranstionAnimation, -1, 0f);
            }
        }
    }

    public int[] ChooseNewOrder(int[] array)
    {
        // In-place Fisher–Yates shuffle that returns the same array. For length 5, the first pass
        // picks from 0–4 and swaps that entry into index 4, then the next pass picks from 0–3.
        System.Random random = new System.Random();
        int i = array.Length;
        while (i > 1)
        {
            int pick = random.Next(i--);
            int swapped = array[i];
            array[i] = array[pick];
            array[pick] = swapped;
        }
        return array;
    }

    public string[] Animations;

    public string LogoAnimation;

    public string TranstionAnimation;

    public int LogoMinDuration;

    public int LogoMaxDuration;

    private int[] currentOrder = new int[]
    {
        0,
        1,
        2,
        3,
        4
    };

    private Animator animator;

    private float timer;

    private int orderIndex;

    private int logoSecondsWait;
}
