/*
 * Scrolls a repeating city skyline leftward using pooled block instances. Update first
 * instantiates one prefab per frame, main blocks then secondary ones, each parented here and
 * inactive. Once the last secondary exists, it activates the starting blocks and marks the agent
 * ready. After that, every active block moves left, and when the leftmost passes outOfCameraOffset
 * a new block is placed after the rightmost and the old one is hidden. ChooseNewBlockToActivate
 * alternates one main block with a random run of distinct secondary blocks.
 */
using System;
using System.Collections.Generic;
using Melvorio;
using UnityEngine;

public class CityBackgroundMovement : MonoBehaviour
{
    private void Start()
    {
        // The random run picks distinct secondary indices, so asking for more than exist could
        // never finish.
        if (this.SecondaryBlocksBetweenMainBlocks > (float)this.SecondaryBlocks.Length)
        {
            base.gameObject.SetActive(false);
            Debug.LogError("SecondaryBlocksBetweenMainBlocks can't be higher than the amount of asigned secondary blocks");
            return;
        }
        // Below three secondaries between main blocks, only two blocks are activated up front
        // instead of three.
        if (this.SecondaryBlocksBetweenMainBlocks < 3f)
        {
            this.amountOfBlockActive = 2;
        }
        if (this.amountOfBlockActive == 2)
        {
            // With BlocksXSize 500 this gives -750 for two blocks or about -833.3 for three; a
            // block is recycled once its x drops below this value.
            this.outOfCameraOffset = -this.BlocksXSize - this.BlocksXSize / 2f;
        }
        else
        {
            this.outOfCameraOffset = -this.BlocksXSize - this.BlocksXSize / 1.5f;
        }
        // Clears any children already under this object before the pooled blocks are created here.
        foreach (object obj in base.transform)
        {
            UnityEngine.Object.Destroy(((Transform)obj).gameObject);
        }
    }

    private void Update()
    {
        // Only one instantiation happens per frame, which spreads the pool creation cost over
        // several frames.
        if (this.mainBlocksCreated < this.MainBlocks.Length)
        {
            GameObject gameObject = this.MainBlocks[this.mainBlocksCreated++];
            GameObject gameObject2 = UnityEngine.Object.Instantiate<GameObject>(gameObject, Vector3.zero, Quaternion.identity, base.transform);
            gameObject2.SetActive(false);
            this.instantiatedMainBlocks.Add(gameObject2);
            gameObject2.name = gameObject.name + "Main Block " + (this.instantiatedMainBlocks.Count - 1).ToString() + ")";
            return;
        }
        if (this.secondaryBlocksCreated < this.SecondaryBlocks.Length)
        {
            GameObject[] secondaryBlocks = this.SecondaryBlocks;
            int num = this.secondaryBlocksCreated;
            this.secondaryBlocksCreated = num + 1;
            GameObject gameObject3 = secondaryBlocks[num];
            GameObject gameObject4 = UnityEngine.Object.Instantiate<GameObject>(gameObject3, Vector3.zero, Quaternion.identity, base.transform);
            gameObject4.SetActive(false);
            this.instantiatedSecondaryBlocks.Add(gameObject4);
            gameObject4.name = gameObject3.name + "Secondary Block " + (this.instantiatedSecondaryBlocks.Count - 1).ToString() + ")";
            // These creation-time indices are replaced when the first main block builds its random
            // run.
            List<int> list = this.secondaryBlocksOrder;
            num = this.secondaryBlocksCounter;
            this.secondaryBlocksCounter = num + 1;
            list.Add(num);
            if (this.secondaryBlocksCreated >= this.SecondaryBlocks.Length)
            {
                for (int i = 0; i < this.amountOfBlockActive; i++)
                {
                    this.ChooseNewBlockToActivate();
                }
                this.GameAgentReadyInFrames.MarkAsReady();
                return;
            }
        }
        else
        {
            // Runs only after creation is done. activeBlocks is kept ordered left to right, so
            // index 0 is the oldest and leftmost block.
            for (int j = 0; j < this.activeBlocks.Count; j++)
            {
                GameObject gameObject5 = this.activeBlocks[j];
                Vector3 position = gameObject5.transform.position;
                position.x -= this.MovementSpeed * Time.deltaTime;
                gameObject5.transform.position = position;
            }
            GameObject gameObject6 = this.activeBlocks[0];
            if (gameObject6.transform.position.x < this.outOfCameraOffset)
            {
                // Activating first places the new block after the current rightmost one.
                // DeactivateBlock then leaves the old block alone if it was the block just
                // re-activated.
                this.ChooseNewBlockToActivate();
                this.DeactivateBlock(gameObject6);
            }
        }
    }

    /// <summary>
    /// secondaryBlocksCount works as a state: -1 means the next block is the main one at
    /// mainBlocksCount, and 0 and up index into the current secondary run. With
    /// SecondaryBlocksBetweenMainBlocks 5, the sequence is main, five secondaries, main, and so on.
    /// </summary>
    private void ChooseNewBlockToActivate()
    {
        if (this.secondaryBlocksCount == -1)
        {
            this.ActivateBlock(this.instantiatedMainBlocks[this.mainBlocksCount]);
            if (this.SecondaryBlocks.Length != 0)
            {
                this.secondaryBlocksOrder.Clear();
                for (int i = 0; i < this.SecondaryBlocksBetweenMainBlocks; i++)
                {
                    // Rejection sampling until an unused index appears; Start has already checked
                    // that enough secondaries exist.
                    int num = UnityEngine.Random.Range(0, this.instantiatedSecondaryBlocks.Count);
                    while (this.secondaryBlocksOrder.Contains(num))
                    {
                        num = UnityEngine.Random.Range(0, this.instantiatedSecondaryBlocks.Count);
                    }
                    this.secondaryBlocksOrder.Add(num);
                }
                // If the run would open with the secondary shown last, its first two entries swap;
                // for example, with last 2, the order [2,4,1] becomes [4,2,1].
                if (this.secondaryBlocksOrder.Count > 1 && this.secondaryBlocksOrder[0] == this.lastActiveSecondary)
                {
                    this.secondaryBlocksOrder[0] = this.secondaryBlocksOrder[1];
                    this.secondaryBlocksOrder[1] = this.lastActiveSecondary;
                }
            }
            this.mainBlocksCount++;
            // Main blocks are reused in a fixed cycle, wrapping back to the first.
            if (this.mainBlocksCount >= this.instantiatedMainBlocks.Count)
            {
                this.mainBlocksCount = 0;
            }
            if (this.SecondaryBlocks.Length != 0)
            {
                this.secondaryBlocksCount++;
                return;
            }
        }
        else
        {
            this.lastActiveSecondary = this.secondaryBlocksOrder[this.secondaryBlocksCount];
            this.ActivateBlock(this.instantiatedSecondaryBlocks[this.lastActiveSecondary]);
            this.secondaryBlocksCount++;
            // The count is compared with the float setting, so a value of 4.5 ends the run after
            // five blocks, matching the five entries the fill loop built.
            if (this.secondaryBlocksCount >= this.SecondaryBlocksBetweenMainBlocks)
            {
                this.secondaryBlocksCount = -1;
            }
        }
    }

    /// <summary>
    /// Places the block one BlocksXSize to the right of the last active block, or at x = -250 when
    /// none is active. It then moves the block to the end of activeBlocks so the list stays ordered
    /// by position.
    /// </summary>
    private void ActivateBlock(GameObject block)
    {
        float num = -250f;
        if (this.activeBlocks.Count > 0)
        {
            num = this.activeBlocks[this.activeBlocks.Count - 1].transform.position.x + this.BlocksXSize;
        }
        block.transform.position = new Vector3(num, this.BlocksYPosition, this.BlocksZPosition);
        // Removing first means a block that is already active is not listed twice.
        this.activeBlocks.Remove(block);
        this.activeBlocks.Add(block);
        block.SetActive(true);
        this.lastBlockActivated = block;
    }

    private void DeactivateBlock(GameObject block)
    {
        // The block just placed is never deactivated, since it is back in use at the right end.
        if (block != this.lastBlockActivated)
        {
            this.activeBlocks.Remove(block);
            block.SetActive(false);
        }
    }

    public GameAgentReadyInFrames GameAgentReadyInFrames;

    [Header("Paramethers")]
    public float MovementSpeed = 40f;

    public float SecondaryBlocksBetweenMainBlocks = 5f;

    [Header("Prefab Blocks")]
    public GameObject[] MainBlocks;

    public GameObject[] SecondaryBlocks;

    [Header("Measures")]
    public float BlocksYPosition = -8.16f;

    public float BlocksZPosition = -10f;

    public float BlocksXSize = 500f;

    private List<GameObject> instantiatedMainBlocks = new List<GameObject>();

    private List<GameObject> instantiatedSecondaryBlocks = new List<GameObject>();

    private List<GameObject> activeBlocks = new List<GameObject>();

    private float outOfCameraOffset;

    private int mainBlocksCount;

    /// <summary>
    /// -1 means the next activation is a main block.
    /// </summary>
    private int secondaryBlocksCount = -1;

    private int amountOfBlockActive = 3;

    private int lastActiveSecondary;

    private GameObject lastBlockActivated;

    private int mainBlocksCreated;

    private int secondaryBlocksCreated;

    private List<int> secondaryBlocksOrder = new List<int>();

    private int secondaryBlocksCounter;
}
