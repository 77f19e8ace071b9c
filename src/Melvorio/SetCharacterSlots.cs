/*
 * Creates one character slot per character across three rows and keeps a lookup from each
 * character to its slot.
 */
namespace Melvorio {
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SetCharacterSlots : MonoBehaviour 
{
    [SerializeField]
    private HorizontalLayoutGroup row1;

    [SerializeField]
    private HorizontalLayoutGroup row2;

    [SerializeField]
    private HorizontalLayoutGroup row3;
    
    public CharacterSlotData cs;

    private Dictionary<CharacterMetaData, CharacterSlotData> slotLookup;

    private SetUpGame setUpGame;
    
    public CharacterSlotData GetSlotForChar(CharacterMetaData data)
    {
        // Logs and returns null for a character without a slot; Apply must run first, since it
        // creates the lookup.
        if (!slotLookup.TryGetValue(data, out CharacterSlotData slot)) {
            Debug.LogWarning("No slot data for "+data);
        }
        return slot;
    }
    
    public void Apply(CharacterMetaData[] cmd, SetUpGame setUpGame)
    {
        int l = cmd.Length;
        slotLookup = new Dictionary<CharacterMetaData, CharacterSlotData>(l);

        // Each row holds up to ceil(n / 3) slots, filling row1, then row2, with row3 taking the
        // rest: 7 characters give 3, 3 and 1. Capacity is checked against the row's current child
        // count, so children already present count toward it.
        int cs = (int) Mathf.Ceil(l / 3f);

        for (int i = 0; i < l; i++)
        {
            CharacterMetaData chmd = cmd[i];

            HorizontalLayoutGroup row = this.row3;
            if (row1.transform.childCount < cs)
            {
                row = row1;
            }
            else if (row2.transform.childCount < cs)
            {
                row = row2;
            }
            
            CharacterSlotData cs2 = Instantiate(this.cs, row.transform, false);
            // A character listed twice gets two slots, and the lookup keeps the later one.
            slotLookup[chmd] = cs2;
            cs2.Apply(chmd, setUpGame);
        }
    }
}
}
