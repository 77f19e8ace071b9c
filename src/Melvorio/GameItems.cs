/*
 * Runs timed, weighted random item spawning for a match, plus a direct spawn path for training.
 * Prepare must run first: it builds the entry tables from itemMeta and itemcfg, and derives the
 * cap, interval and chance from itemcfg.frequency. Each time the interval elapses and the chance
 * roll passes, UpdateItems frees slots whose agents are gone and builds a pool that respects
 * per-item caps and blocker lists. It then passes the pick to SpawnItem with a point from
 * GetSpawnPoint. The two slot arrays pair each spawned agent's context order with its item type.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Melvorio
{
	[System.Serializable]
	public class GameItems
	{
		public ItemMetaData itemMeta;
		[System.NonSerialized]
		public GameModeSetup.ItemConfig itemcfg;
		public int maxItems = 6;
		
		/// <summary>
		/// Active entries that itemcfg enables; the timed spawner draws only from these, while
		/// allItems holds every active entry for the training lookup.
		/// </summary>
		private ItemEntry[] possibleItems;
		private ItemEntry[] allItems;
		
		private float itemSpawnTimer;
		private float itemSpawnInterval;
		private float itemSpawnChance;
		private int maxItemsSpawned;
		private int totalSpawned;
		
		/// <summary>
		/// -1 marks an empty slot; otherwise it holds the spawned agent's addedToContextOrder,
		/// which GetAgentFromOrderAdded resolves to tell whether the item still exists.
		/// </summary>
		private int[] spawneditems;
		private GameModeSetup.Items[] spawneditemtypes;
		private HashSet<GameModeSetup.Items> spawnedItemsCheck = new HashSet<GameModeSetup.Items>();
		private GameModeSetup.Items lastSpawnedItem;
		
		public void Prepare() {
			totalSpawned = 0;
			// The slot arrays are created only on the first call, sized by maxItems at that
			// moment; later calls just mark every slot empty.
			if (spawneditems == null) {
				spawneditems = new int[maxItems];
				spawneditemtypes = new GameModeSetup.Items[maxItems];
			}
			for (int i=0;i<maxItems;i++) {
				spawneditems[i] = -1;
			}
			var possibles = new List<ItemEntry>();
			var allie = new List<ItemEntry>();
			for (int i=0;i<itemMeta.items.Length;i++) {
				var item = itemMeta.items[i];
				uint itemuid = GameIDs.GetId(item.agent.GameUniqueIdentifier);
				ItemEntry entry = new ItemEntry() {
					gameuid = itemuid, item = item.item, likely = item.likely, maxSpawn = item.maxSpawn, dontSpawnWhenSpawned = item.dontSpawnWhenSpawned
				};
				if (item.active) {
					allie.Add(entry);
					if (itemcfg.GetItem((int)item.item)) {
						possibles.Add(entry);
					}
				}
			}
			possibleItems = possibles.ToArray();
			allItems = allie.ToArray();
			// frequency doubles as the cap on simultaneous items, limited to the slot count.
			maxItemsSpawned = itemcfg.frequency;
			if (maxItemsSpawned > maxItems) {
				maxItemsSpawned = maxItems;
			}
			itemSpawnTimer = 0f;
			// Measured in the same units as dt: frequency 3 gives (22-6)*0.5 = 8, times 60 = 480;
			// frequency 0 clamps 11 down to 10 (600).
			itemSpawnInterval = Mathf.Clamp((22f - (itemcfg.frequency * 2)) * 0.5f, 2f, 10f) * 60f;
			// Frequency 1 gives 0.9; from 2 upward the chance exceeds 1, so every roll passes.
			itemSpawnChance = 0.5f + (itemcfg.frequency * 0.4f);
		}
		
		public void UpdateItems(GameInstance context, float dt) {
			// A cap of zero, from frequency 0 or PreventItemSpawnsForOnline, turns the timed
			// spawner off.
			if (maxItemsSpawned < 1 || !context.allowControl) { return; }
			itemSpawnTimer += dt;
			if (itemSpawnTimer >= itemSpawnInterval) {
				itemSpawnTimer = 0f;
				if (context.random.RangeFloat(0f,1f) <= itemSpawnChance) {
					spawnedItemsCheck.Clear();
					int activespawns = 0;
					int nextSlot = 0;
					// The downward scan leaves nextSlot at the lowest free index, and slots whose
					// agent is gone are freed, so the checks below see only live items.
					for (int i=(maxItems - 1);i>-1;i--) {
						if (spawneditems[i] > -1) {
							GameAgent agent;
							if (context.GetAgentFromOrderAdded(spawneditems[i], out agent)) {
								activespawns++;
								spawnedItemsCheck.Add(spawneditemtypes[i]);
							} else {
								spawneditems[i] = -1;
								nextSlot = i;
							}
						} else {
							nextSlot = i;
						}
					}
					// maxItemsSpawned never exceeds maxItems, so passing this check guarantees
					// that nextSlot is a free slot.
					if (activespawns < maxItemsSpawned) {
						var pool = new List<ItemEntry>();
						var rates = new List<int>();
						int chances = 0;
						// Each eligible entry adds its likely weight to a running total stored in
						// rates, so each entry owns the range between the previous total and its
						// own.
						for (int i=0; i<possibleItems.Length; i++) {
							ItemEntry entry = possibleItems[i];
							// An item type already on stage stays eligible only while its live
							// count is below maxSpawn and no live item of another type appears in
							// its dontSpawnWhenSpawned list.
							if (spawnedItemsCheck.Contains(entry.item)) {
								bool blocked = false;
								int spawnedThisItem = 0;
								for (int j=0; j<maxItems; j++) {
									if (spawneditems[j] > -1) {
										if (spawneditemtypes[j] == entry.item) {
											spawnedThisItem++;
										}
										else {
											for (int k=0; k<entry.dontSpawnWhenSpawned.Length; k++) {
												if (spawneditemtypes[j] == entry.dontSpawnWhenSpawned[k]) {
													blocked = true;
													break;
												}
											}
											if (blocked) {
												break;
											}
										}
									}
								}
								if (!blocked) {
									if (spawnedThisItem < entry.maxSpawn) {
										chances += entry.likely;
										rates.Add(chances);
										pool.Add(entry);
									}
								}
							} else {
								bool block = false;
								for (int j=0; j<maxItems; j++) {
									if (spawneditems[j] > -1) {
										for (int k=0; k<entry.dontSpawnWhenSpawned.Length; k++) {
											if (spawneditemtypes[j] == entry.dontSpawnWhenSpawned[k]) {
												block = true;
												break;
											}
										}
										if (block) {
											break;
										}
									}
								}
								if (!block) {
									chances += entry.likely;
									rates.Add(chances);
									pool.Add(entry);
								}
							}
						}
						if (pool.Count > 0) {
							int rate = context.random.Select(chances);
							int select = 0;
							// Picks the first entry whose running total exceeds rate. With weights
							// 3, 1 and 4 the totals are 3, 4 and 8, so a rate of 3 selects the
							// second entry; if no total exceeds rate, the first entry is used.
							for (int i=0; i<pool.Count; i++) {
								if (rate < rates[i]) {
									select = i;
									break;
								}
							}
							SpawnItem(GetSpawnPoint(context), nextSlot, pool[select], context);
							context.stats.ItemSpawned();
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Reuses a recycled agent for the item's game id, or else instantiates its prefab. The
		/// agent is parented to the context, placed, initialised with player index and teams of -1,
		/// and recorded in the given slot.
		/// </summary>
		private void SpawnItem(Vector2 spawnpoint, int nextSlot, ItemEntry selecteditem, GameInstance context) {
			GameAgent fellalife;
			bool recycled = false;
			if (!context.agentrecycling.TryGetRecycledAgent(selecteditem.gameuid, out fellalife)) {
				fellalife = Object.Instantiate<GameAgent>( context.agentrecycling.GetPrefab(selecteditem.gameuid) );
				fellalife.SetGameUID(selecteditem.gameuid);
				fellalife.transform.SetParent(context.transform, true);
			} else {
				fellalife.transform.SetParent(context.transform, true);
				fellalife.WhenRecycled();
				recycled = true;
			}
			GameAgentBones bones;
			// Agents with bones keep their root at the origin and are placed by moving the
			// position bone.
			if (fellalife.TryGetBones(out bones)) {
				fellalife.transform.position = Vector3.zero;
				if (recycled) {
					bones.WhenRecycled();
				}
				bones.posBone.position = spawnpoint;
			} else {
				fellalife.transform.position = spawnpoint;
			}
			fellalife.gameteam = -1;
			fellalife.AssignContext(context);
			fellalife.Initiate(recycled);
			
			GameAgentCombat.ConfigureMessage cmsg = new GameAgentCombat.ConfigureMessage() {
				setPlayerIndex = true, setAttackTeam = true, setDefendTeam = true,
				setProjectileLevel = false, setDirection = true, setRedirect = false,
				gotSpawned = true,
				playerIndex = -1, attackTeam = -1, defendTeam = -1,
				projectileLevel = 0, direction = 1f
			};
			fellalife.ConfigMessageAgent(cmsg);
			
			spawneditems[nextSlot] = fellalife.addedToContextOrder;
			spawneditemtypes[nextSlot] = selecteditem.item;
			totalSpawned++;
			lastSpawnedItem = selecteditem.item;
		}
		
		/// <summary>
		/// Looks the item up in allItems, so it can spawn items that itemcfg disables, and ignores
		/// the timer, the chance roll and maxItemsSpawned.
		/// </summary>
		public void SpawnItemForTraining(uint itemid, Vector2 spawnpoint, GameInstance context) {
			ItemEntry selecteditem = default(ItemEntry);
			bool itemfound = false;
			for (int i=0; i<allItems.Length; i++) {
				selecteditem = allItems[i];
				if (selecteditem.gameuid == itemid) {
					itemfound = true;
					break;
				}
			}
			if (!itemfound) {
				return;
			}
			int spawnedThisItem = 0;
			int nextSlot = 0;
			int activespawns = 0;
			// The ascending scan leaves nextSlot at the highest free index; any live blocker type
			// cancels the spawn at once.
			for (int i=0;i<maxItems;i++) {
				if (spawneditems[i] > -1) {
					GameAgent agent;
					if (context.GetAgentFromOrderAdded(spawneditems[i], out agent)) {
						activespawns++;
						if (spawneditemtypes[i] == selecteditem.item) {
							spawnedThisItem++;
						}
						for (int j=0; j<selecteditem.dontSpawnWhenSpawned.Length; j++) {
							if (spawneditemtypes[i] == selecteditem.dontSpawnWhenSpawned[j]) {
								return;
							}
						}
					} else {
						spawneditems[i] = -1;
						nextSlot = i;
					}
				} else {
					nextSlot = i;
				}
			}
			// When every slot is live, activespawns equals maxItems and this returns, so SpawnItem
			// always receives a free slot.
			if (spawnedThisItem >= selecteditem.maxSpawn || activespawns >= maxItems) {
				return;
			}
			SpawnItem(spawnpoint, nextSlot, selecteditem, context);
		}
		
		private Vector2 GetSpawnPoint(GameInstance context) {
			AABB2D blastbox = context.blastzones.GetBlastBox();
			blastbox.Grow(-7f);
			int stageCount;
			StageLine[] platforms = context.stage.ReadyStage(out stageCount);
			var floors = new List<StageLine>();
			for (int i=0;i<stageCount;i++) {
				StageLine line = platforms[i];
				if (line.type == StageLine.WallType.FLOOR && blastbox.IntersectsLineSegment(line.line)) {
					floors.Add(line);
				}
			}
			int flooritemscount = floors.Count;
			if (flooritemscount > 0) {
				StageLine floorline = floors[0];
				if (flooritemscount > 1) {
					var linelengths = new List<float>();
					float max = 0f;
					// Chooses a floor with probability proportional to its length: lengths 10 and
					// 30 give totals 10 and 40, and a draw of 25 picks the second floor.
					for (int i=0;i<flooritemscount;i++) {
						StageLine line = floors[i];
						float len = line.length;
						max += len;
						linelengths.Add(max);
					}
					float random = context.random.RangeFloat(0f, max);
					for (int i=0;i<flooritemscount;i++) {
						if (random <= linelengths[i]) {
							floorline = floors[i];
							break;
						}
					}
				}
				Vector2 finalline_a = floorline.start;
				Vector2 finalline_b = floorline.end;
				bool hitstart_bool;
				bool hitend_bool;
				Vector2 hitstart_pos;
				Vector2 hitend_pos;
				// Endpoints outside the blast box, shrunk by 7, are moved to where the line
				// crosses it.
				if (!blastbox.Inside(finalline_a) && blastbox.IntersectsLineSegment(floorline.line, out hitstart_bool, out hitend_bool, out hitstart_pos, out hitend_pos)) {
					finalline_a = hitstart_pos;
				}
				bool hit_bool;
				bool hit_bool2;
				Vector2 hit_pos;
				Vector2 hit_pos2;
				if (!blastbox.Inside(finalline_b) && blastbox.IntersectsLineSegment(floorline.line, out hit_bool, out hit_bool2, out hit_pos, out hit_pos2)) {
					finalline_b = hit_pos2;
				}
				// Returns a point 10 to 90 percent of the way along the clipped segment, raised by
				// one unit; the origin is returned when no floor crosses the box.
				return Vector2.Lerp(finalline_a, finalline_b, context.random.RangeFloat(0.1f, 0.9f)) + Vector2.up;
			}
			return Vector2.zero;
		}
		
		public void PreventItemSpawnsForOnline() {
			maxItemsSpawned = 0;
		}
		
		/// <summary>
		/// Both slot arrays must already hold at least maxItems entries.
		/// </summary>
		public void CopyState(GameItems state) {
			totalSpawned = state.totalSpawned;
			lastSpawnedItem = state.lastSpawnedItem;
			itemSpawnTimer = state.itemSpawnTimer;
			System.Array.Copy(state.spawneditems, spawneditems, maxItems);
		}
		
		/// <summary>
		/// likely is the relative draw weight, maxSpawn is the most live copies allowed, and
		/// dontSpawnWhenSpawned lists the types whose live presence blocks this one.
		/// </summary>
		public struct ItemEntry {
			public uint gameuid;
			public GameModeSetup.Items item;
			public int likely;
			public int maxSpawn;
			public GameModeSetup.Items[] dontSpawnWhenSpawned;
		}
	}
}
