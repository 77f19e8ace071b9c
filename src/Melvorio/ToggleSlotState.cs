/*
 * Cycles a player slot through a configured list of states when clicked. A click counts only when
 * the cursor carries no player token or carries the token of this slot. The next state wraps to
 * the start of the list, and when a cursor clicks its own slot while at most one slot has players,
 * CPUSlot becomes NoneSlot instead. Hovering with an empty cursor plays the closed-sign punch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{

public class ToggleSlotState : MonoBehaviour, ICursorEvent
{
	[SerializeField]
	private PlayerSlotContainer.State[] slotTypeList;

	[SerializeField]
	private PlayerSlotContainer playerSlot;

	[SerializeField]
	private FocusPunchScale closedSignPunchScale;

	public void Setup(PlayerSlotContainer slot, PlayerSlotContainer.State[] states)
	{
		playerSlot = slot;
		slotTypeList = states;
	}

	public void SwitchPlayerState(CursorMovement clicker)
	{
		// A state missing from the list gives -1, which the increment turns into index 0; e.g.
		// with three states, index 2 wraps to 0.
		int next = Array.IndexOf(slotTypeList, playerSlot.state);
		if (++next >= slotTypeList.Length)
		{
			next = 0;
		}
		PlayerSlotContainer.State state = slotTypeList[next];
		List<PlayerSlotContainer> playerSlotsWithPlayers = playerSlot.gs.GetPlayerSlotsWithPlayers();
		if (state == PlayerSlotContainer.State.CPUSlot && playerSlot == clicker.playerSlot && playerSlotsWithPlayers.Count <= 1)
		{
			state = PlayerSlotContainer.State.NoneSlot;
		}
		SetPlayerState(state, clicker);
	}

	public void SetPlayerState(PlayerSlotContainer.State state, CursorMovement clicker)
	{
		playerSlot.SetState(state, clicker);
		// clicker may be null; PopSlotHandling runs only when a cursor did the click.
		if (!(clicker == null))
		{
			clicker.PopSlotHandling();
		}
	}

	public void OnHoverOver(CursorMovement cursor)
	{
		if (cursor.currentPlayerToken == null)
		{
			closedSignPunchScale.OnFocus();
		}
	}

	public void OnHoverOut(CursorMovement cursor)
	{
	}

	public void CursorClick(MenuSystem.UpdContext ctx, CursorMovement cursor)
	{
		bool flag = false;
		// An empty cursor may toggle any slot; a cursor holding a token may only toggle that
		// token's own slot.
		if (cursor.currentPlayerToken == null)
		{
			flag = true;
		}
		if (cursor.currentPlayerToken != null && playerSlot == cursor.currentPlayerToken.playerSlot)
		{
			flag = true;
		}
		if (flag)
		{
			SwitchPlayerState(cursor);
		}
	}
}
}
