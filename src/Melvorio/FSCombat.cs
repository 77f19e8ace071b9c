/*
 * Maps one combat value of a GameAgent, chosen by attr, to and from a single float, so bools,
 * ints, enums and vector parts all pass through one channel. GetValue and SetValue each fetch the
 * agent's combat component first. When it is missing, GetValue returns 0 and SetValue does
 * nothing. Bools read as 1 or 0 and are written as value > 0, while ints and enums are rounded on
 * write. WriteSerial saves the choice as three ints, ReadSerial reads it back, and EditDraw lets
 * an editor change it.
 */
using System;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
	public class FSCombat : FloatSource
	{
		/// <summary>
		/// The only state the class holds and the only value saved; it is stored by its enum
		/// number, not by its name.
		/// </summary>
		public FSCombat.Attributes attr;

		/// <summary>
		/// Skips the two leading ints unchecked and casts the third straight to Attributes; a
		/// number with no member falls to the default cases, so it reads 0 and ignores writes.
		/// </summary>
		public static FSCombat ReadSerial(Reader r)
		{
			// Next of each category. Ignore category key atm
			r.GetNextInt();

			// String key
			r.GetNextInt();

			FSCombat fs = new FSCombat();
			fs.attr = (FSCombat.Attributes)r.GetNextInt();

			return fs;
		}

		public override void WriteSerial(Writer w)
		{
			// Writes the same three-int layout that ReadSerial expects; the middle int is a
			// literal 0 here.
			w.AddInt(8);
			w.AddInt(0);
			w.AddInt((int)this.attr);
		}

		public override void EditDraw(EditDrawer ed)
		{
			this.attr = (FSCombat.Attributes)ed.EnumPopup("Combat", this.attr, new GUILayoutOption[]
			{
				GUILayout.MaxWidth(150f)
			});
		}

		public override float GetValue(GameAgent ga)
		{
			GameAgentCombat gameAgentCombat;
			// A missing combat component makes every attribute read 0, which matches how a false
			// flag reads.
			if (!ga.TryGetCombat(out gameAgentCombat))
			{
				return 0f;
			}
			// Each bool becomes 1 or 0 and each int or enum becomes its number, so writing the
			// same float back with SetValue restores the value.
			switch (this.attr)
			{
				case FSCombat.Attributes.weight:
					return gameAgentCombat.liveconfig.weight;
				case FSCombat.Attributes.grabinvulnerability:
					return gameAgentCombat.liveconfig.grabinvulnerability;
				case FSCombat.Attributes.getgrabbed:
					if (!gameAgentCombat.liveconfig.getgrabbed)
					{
						return 0f;
					}
					return 1f;
				case FSCombat.Attributes.blockPush:
					return gameAgentCombat.liveconfig.blockPush;
				case FSCombat.Attributes.blockHoldVertical:
					return (float)gameAgentCombat.liveconfig.blockHoldVertical;
				case FSCombat.Attributes.blockHoldHorizontal:
					return (float)gameAgentCombat.liveconfig.blockHoldHorizontal;
				case FSCombat.Attributes.alwaysLaunch:
					if (!gameAgentCombat.liveconfig.alwaysLaunch)
					{
						return 0f;
					}
					return 1f;
				case FSCombat.Attributes.preventHitstunTurn:
					if (!gameAgentCombat.liveconfig.preventHitstunTurn)
					{
						return 0f;
					}
					return 1f;
				case FSCombat.Attributes.preventLaunches:
					if (!gameAgentCombat.liveconfig.preventLaunches)
					{
						return 0f;
					}
					return 1f;
				case FSCombat.Attributes.damageTaken:
					return gameAgentCombat.DamageTaken;
				case FSCombat.Attributes.invincibleBoonFrames:
					return gameAgentCombat.invincibleBoonFrames;
				case FSCombat.Attributes.respawnInvincibleFrames:
					return gameAgentCombat.respawnInvincibleFrames;
				case FSCombat.Attributes.isProjectile:
					if (!gameAgentCombat.IsProjectile)
					{
						return 0f;
					}
					return 1f;
				case FSCombat.Attributes.projectilelevel:
					return (float)gameAgentCombat.projectilelevel;
				// The three DI values can only be read; SetValue has no case for them, so writes
				// to them end in the default case and are dropped.
				case FSCombat.Attributes.LastDIType:
					return (float)gameAgentCombat.LastDIType;
				case FSCombat.Attributes.LastDIIn:
					return gameAgentCombat.LastDIIn;
				case FSCombat.Attributes.LastDIOut:
					return gameAgentCombat.LastDIOut;
				case FSCombat.Attributes.lastBlastzone:
					return (float)gameAgentCombat.lastBlastzone;
				case FSCombat.Attributes.checkBlastzones:
					if (!gameAgentCombat.liveconfig.checkBlastzones)
					{
						return 0f;
					}
					return 1f;
				case FSCombat.Attributes.checkTopBlastzone:
					if (!gameAgentCombat.liveconfig.checkTopBlastzone)
					{
						return 0f;
					}
					return 1f;
				case FSCombat.Attributes.lastTurn:
					return (float)gameAgentCombat.lastTurn;
				case FSCombat.Attributes.lastRedirectX:
					return gameAgentCombat.lastRedirect.x;
				case FSCombat.Attributes.lastRedirectY:
					return gameAgentCombat.lastRedirect.y;
				case FSCombat.Attributes.launchedByPlayerIndex:
					return (float)gameAgentCombat.launchedByPlayerIndex;
				case FSCombat.Attributes.launchedByTeam:
					return (float)gameAgentCombat.launchedByTeam;
				case FSCombat.Attributes.launchedByGameTeam:
					return (float)gameAgentCombat.launchedByGameTeam;
                case FSCombat.Attributes.lastHitType:
                    return (float)gameAgentCombat.lastHitType;
                case FSCombat.Attributes.lastHitDirection:
                    // Folds the direction into a sign: Down is -1, Up is 1 and any other direction
                    // is 0.
                    if (gameAgentCombat.lastHitDirection == AtkProp.Direction.Down)
                    {
                        return -1f;
                    }
                    if (gameAgentCombat.lastHitDirection != AtkProp.Direction.Up)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSCombat.Attributes.lastHitForceJabReset:
                    if (!gameAgentCombat.lastHitForceJabReset)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSCombat.Attributes.lastHitForward:
					return (float)gameAgentCombat.lastHitForward;
				default:
					return 0f;
			}
		}

		/// <summary>
		/// A flag becomes true for any value above 0, so 0.5 counts and 0 or -1 does not. Int
		/// fields use Mathf.RoundToInt, so 2.6 gives 3.
		/// </summary>
		public override void SetValue(float value, GameAgent ga)
		{
			GameAgentCombat gameAgentCombat;
			if (!ga.TryGetCombat(out gameAgentCombat))
			{
				return;
			}
			switch (this.attr)
			{
				case FSCombat.Attributes.weight:
					gameAgentCombat.liveconfig.weight = value;
					return;
				case FSCombat.Attributes.getgrabbed:
					gameAgentCombat.liveconfig.getgrabbed = (value > 0f);
					return;
				case FSCombat.Attributes.grabinvulnerability:
					// Unlike the other int fields, this one uses an (int) cast, which drops the
					// fraction toward zero: 2.9 gives 2 and -1.7 gives -1.
					gameAgentCombat.liveconfig.grabinvulnerability = (int)value;
					return;
				case FSCombat.Attributes.blockPush:
					gameAgentCombat.liveconfig.blockPush = value;
					return;
				case FSCombat.Attributes.blockHoldVertical:
					gameAgentCombat.liveconfig.blockHoldVertical = Mathf.RoundToInt(value);
					return;
				case FSCombat.Attributes.blockHoldHorizontal:
					gameAgentCombat.liveconfig.blockHoldHorizontal = Mathf.RoundToInt(value);
					return;
				case FSCombat.Attributes.checkBlastzones:
					gameAgentCombat.liveconfig.checkBlastzones = (value > 0f);
					return;
				case FSCombat.Attributes.checkTopBlastzone:
					gameAgentCombat.liveconfig.checkTopBlastzone = (value > 0f);
					return;
				case FSCombat.Attributes.alwaysLaunch:
					gameAgentCombat.liveconfig.alwaysLaunch = (value > 0f);
					return;
				case FSCombat.Attributes.preventHitstunTurn:
					gameAgentCombat.liveconfig.preventHitstunTurn = (value > 0f);
					return;
				case FSCombat.Attributes.preventLaunches:
					gameAgentCombat.liveconfig.preventLaunches = (value > 0f);
					return;
				case FSCombat.Attributes.damageTaken:
					gameAgentCombat.DamageTaken = value;
					return;
				case FSCombat.Attributes.invincibleBoonFrames:
					gameAgentCombat.invincibleBoonFrames = value;
					return;
				case FSCombat.Attributes.respawnInvincibleFrames:
					gameAgentCombat.respawnInvincibleFrames = value;
					return;
				case FSCombat.Attributes.isProjectile:
					// Goes through SetProjectile instead of assigning a value directly, unlike the
					// other flags here.
					gameAgentCombat.SetProjectile(value > 0f);
					return;
				case FSCombat.Attributes.projectilelevel:
					gameAgentCombat.projectilelevel = Mathf.RoundToInt(value);
					return;
				case FSCombat.Attributes.lastBlastzone:
					// The rounded number is cast to Blastzone.ZoneType without a range check, so a
					// number with no member is stored as it is; lastHitType below works the same
					// way.
					gameAgentCombat.lastBlastzone = (Blastzone.ZoneType)Mathf.RoundToInt(value);
					return;
				case FSCombat.Attributes.lastTurn:
					gameAgentCombat.lastTurn = Mathf.RoundToInt(value);
					return;
				case FSCombat.Attributes.lastRedirectX:
				{
					// Vector2 is a struct, so x is changed on a local copy and the whole vector is
					// assigned back, which leaves y as it was.
					Vector2 vector = gameAgentCombat.lastRedirect;
					vector.x = value;
					gameAgentCombat.lastRedirect = vector;
					return;
				}
				case FSCombat.Attributes.lastRedirectY:
				{
					// The same copy-and-assign as for x, which leaves x as it was.
					Vector2 vector2 = gameAgentCombat.lastRedirect;
					vector2.y = value;
					gameAgentCombat.lastRedirect = vector2;
					return;
				}
				case FSCombat.Attributes.launchedByPlayerIndex:
					gameAgentCombat.launchedByPlayerIndex = Mathf.RoundToInt(value);
					return;
				case FSCombat.Attributes.launchedByTeam:
					gameAgentCombat.launchedByTeam = Mathf.RoundToInt(value);
					return;
				case FSCombat.Attributes.launchedByGameTeam:
					gameAgentCombat.launchedByGameTeam = Mathf.RoundToInt(value);
					return;
                case FSCombat.Attributes.lastHitType:
                    gameAgentCombat.lastHitType = (AtkProp.AtkType)Mathf.RoundToInt(value);
                    return;
                case FSCombat.Attributes.lastHitDirection:
                    // Positive stores 1, negative stores 2, and zero or NaN stores 0 as raw enum
                    // numbers. This matches GetValue only while AtkProp.Direction has Up at 1 and
                    // Down at 2.
                    gameAgentCombat.lastHitDirection = (AtkProp.Direction)((value > 0f) ? 1 : ((value < 0f) ? 2 : 0));
                    return;
                case FSCombat.Attributes.lastHitForceJabReset:
                    gameAgentCombat.lastHitForceJabReset = (value > 0f);
                    return;
                case FSCombat.Attributes.lastHitForward:
                    gameAgentCombat.lastHitForward = value;
					return;
				default:
					return;
			}
		}

		/// <summary>
		/// WriteSerial saves each member by its explicit number, so members are grouped by topic
		/// while each keeps its stored value. The numbers 0 to 29 are all taken, so a new member
		/// needs an unused number such as 30.
		/// </summary>
		public enum Attributes
		{
			weight,
			getgrabbed,
			grabinvulnerability,
			blockPush,
			blockHoldVertical = 8,
			blockHoldHorizontal,
			checkBlastzones = 14,
			checkTopBlastzone,
			alwaysLaunch = 24,
			preventHitstunTurn = 28,
			preventLaunches,

			damageTaken = 4,
			invincibleBoonFrames,
			respawnInvincibleFrames,
			isProjectile = 25,
			projectilelevel = 7,

			LastDIType = 10,
			LastDIIn,
			LastDIOut,
			lastBlastzone,
			lastTurn = 16,
			lastRedirectX,
			lastRedirectY,
			launchedByPlayerIndex,
			launchedByTeam,
			launchedByGameTeam = 26,

			lastHitType = 21,
			lastHitDirection,
			lastHitForceJabReset = 27,
			lastHitForward = 23
		}
	}
}
