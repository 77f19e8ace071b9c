/*
 * Spawns a copy of a banked agent at a bone-derived position, then hands it the caller's team,
 * context, skin, data values and combat settings. Happen looks up the template by bank and id,
 * reuses a recycled instance when one exists, works out the spawn point, and then configures the
 * new agent. Every FloatSourceContainer must be prepared by PrepareAction before Happen reads
 * them. WriteSerial and ReadSerial share one field order, and a trailing version number gates the
 * fields added later. EditDraw edits the same fields and creates any missing containers through
 * EnsureFSC.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Each configured value is a FloatSourceContainer that is evaluated against the acting agent
    /// when Happen runs, so one action can spawn differently for each caller.
    /// </summary>
    public class SASpawnAgent2 : StateAction
    {
        public bool customSpawnMovement;
        /// <summary>
        /// Waypoints for the custom spawn path, applied in array order; Happen reads them only when
        /// customSpawnMovement is true.
        /// </summary>
        public SpawnMovement[] csm;
        /// <summary>
        /// Value written into the spawned agent's data under spawnedAgentDataId; it is skipped when
        /// that id is null or empty.
        /// </summary>
        public FloatSourceContainer spawnedAgentDataSetValue;
        /// <summary>
        /// Output rather than input: Happen stores the spawned agent's addedToContextOrder into
        /// this source.
        /// </summary>
        public FloatSourceContainer resultOrderAdded;
        /// <summary>
        /// Each flag is copied into the configure message so the receiver knows which of the
        /// matching values below to apply; the values themselves are always evaluated.
        /// </summary>
        public bool setPlayerIndex, setAttackTeam, setDefendTeam, setProjectileLevel, setDirection, setRedirect;
        public FloatSourceContainer playerIndex, attackTeam, defendTeam, projectileLevel, direction, redirectX, redirectY;
        /// <summary>
        /// When true, positions are taken as computed and TryMovement.TryMove is skipped.
        /// </summary>
        public bool exactSpawn;
        /// <summary>
        /// Extra data writes applied after the primary one, in array order.
        /// </summary>
        public AddedSpawnedData[] addedSpawnedData;

        /// <summary>
        /// Reads an id and then a container, which is the same order AddedSpawnedData.WriteSerial
        /// writes them.
        /// </summary>
        private AddedSpawnedData ReadSerialASD(BulkSerialize.Reader r)
        {
            return new AddedSpawnedData()
            {
                spawnedAgentDataId = r.GetNextString(),
                spawnedAgentDataSetValue = FloatSourceContainer.ReadSerial(r),
            };
        }

        /// <summary>
        /// Key looked up in ga.spawnAgents.Banks; with id it selects the template agent.
        /// </summary>
        public string bank = string.Empty;
        /// <summary>
        /// A struct, so code that edits an element through a local copy must store the copy back
        /// into the array.
        /// </summary>
        public struct AddedSpawnedData
        {
            public string spawnedAgentDataId;
            public FloatSourceContainer spawnedAgentDataSetValue;

            public void WriteSerial(BulkSerialize.Writer w)
            {
                w.AddString(spawnedAgentDataId);
                spawnedAgentDataSetValue.WriteSerial(w);
            }
        }

        /// <summary>
        /// Checks only spawnedAgentDataSetValue, so this method creates the nine containers
        /// together or not at all. It is called before serializing and drawing so neither step
        /// dereferences a null container.
        /// </summary>
        private void EnsureFSC()
        {
            if (spawnedAgentDataSetValue == null)
            {
                spawnedAgentDataSetValue = new FloatSourceContainer(new FloatSource());
                resultOrderAdded = new FloatSourceContainer(new FloatSource());
                playerIndex = new FloatSourceContainer(new FloatSource());
                attackTeam = new FloatSourceContainer(new FloatSource());
                defendTeam = new FloatSourceContainer(new FloatSource());
                projectileLevel = new FloatSourceContainer(new FloatSource());
                direction = new FloatSourceContainer(new FloatSource());
                redirectX = new FloatSourceContainer(new FloatSource());
                redirectY = new FloatSourceContainer(new FloatSource());
            }
        }

        /// <summary>
        /// Prepares every container against the agent before Happen evaluates them, including the
        /// one in each added data entry.
        /// </summary>
        public override void PrepareAction(GameAgent ga)
        {
            spawnedAgentDataSetValue.PrepareFS(ga);
            resultOrderAdded.PrepareFS(ga);
            playerIndex.PrepareFS(ga);
            attackTeam.PrepareFS(ga);
            defendTeam.PrepareFS(ga);
            projectileLevel.PrepareFS(ga);
            direction.PrepareFS(ga);
            redirectX.PrepareFS(ga);
            redirectY.PrepareFS(ga);
            for (int i = 0; i < addedSpawnedData.Length; i++)
            {
                addedSpawnedData[i].spawnedAgentDataSetValue.PrepareFS(ga);
            }
        }

        public override void Happen(GameAgent ga)
        {
            // A missing bank or id makes the action do nothing, with no error.
            if (!ga.spawnAgents.Banks.ContainsKey(bank))
                return;
            if (!ga.spawnAgents.Banks[bank].Gas.ContainsKey(id))
                return;
            GameAgent spawnBearer = ga.spawnAgents.Banks[bank].Gas[id];
            // Instantiate or recycle bearer
            GameAgent spawnedAgent;
            bool recycled = false;
            // The recycle lookup is keyed by the template's GameUID. A fresh copy is given that
            // same UID, and both paths are parented to the context root with their world position
            // kept.
            if (!ga.Context.agentrecycling.TryGetRecycledAgent(spawnBearer.GameUID, out spawnedAgent))
            {
                spawnedAgent = GameObject.Instantiate(spawnBearer);
                spawnedAgent.SetGameUID(spawnBearer.GameUID);
                spawnedAgent.transform.SetParent(ga.Context.transform, true);
            }
            else
            {
                spawnedAgent.transform.SetParent(ga.Context.transform, true);
                // Only reused agents get WhenRecycled, and the flag set here later selects the
                // recycled path in Initiate and the bone reset.
                spawnedAgent.WhenRecycled();
                recycled = true;
            }
            // Where the agent should spawn
            Vector3 spawnPos = ga.transform.position;
            GameAgentBones bn, spawnedBn;
            if (ga.TryGetBones(out bn))
            {
                spawnPos = bn.posBone.position;
                // Only x and y are replaced in both branches, so the z value comes from the
                // starting position.
                if (customSpawnMovement)
                {
                    int csml = csm.Length;
                    // The path starts at rotateBone and each waypoint's result becomes the start
                    // of the next one, so waypoint order changes the outcome.
                    Vector2 spawnFrom = bn.rotateBone.position;
                    for (int i = 0; i < csml; i++)
                    {
                        SpawnMovement cPath = csm[i];
                        Vector3 g = spawnFrom;
                        // If the named bone is not found, the target stays at the current start
                        // point and only the world offset moves it.
                        int bid = bn.GetBoneId(cPath.toBone);
                        if (bid >= 0)
                        {
                            g = bn.GetBone(bid).TransformPoint(cPath.localoffset);
                        }
                        Vector3 woffsetx = cPath.worldoffset;
                        // The world offset's x is multiplied by ForwardDir, so a facing of -1
                        // turns an offset of (1, 2, 0) into (-1, 2, 0) and mirrors the path.
                        woffsetx.x *= ga.ForwardDir;
                        g += woffsetx;

                        // TryMove receives the current point and the displacement to the target.
                        // Its returned point replaces the exact target unless exactSpawn is set.
                        spawnFrom = exactSpawn ? (Vector2)g : TryMovement.TryMove(ga.Context.stage, spawnFrom, ((Vector2)g) - spawnFrom, 1, 1, cPath.cfg);
                    }
                    spawnPos.x = spawnFrom.x;
                    spawnPos.y = spawnFrom.y;
                }
                else
                {
                    // Single-step form of the path above: it targets the bone or posBone plus the
                    // mirrored world offset, then moves from rotateBone toward that point.
                    int bid = bn.GetBoneId(bone);
                    if (bid >= 0)
                    {
                        spawnPos = bn.GetBone(bid).TransformPoint(localoffset);
                    }
                    Vector3 woffsetx = worldoffset;
                    woffsetx.x *= ga.ForwardDir;
                    spawnPos += woffsetx;

                    Vector2 lastPos = exactSpawn ? (Vector2)spawnPos : TryMovement.TryMove(ga.Context.stage, (Vector2)bn.rotateBone.position, (Vector2)(spawnPos - bn.rotateBone.position), 1, 1);
                    spawnPos.x = lastPos.x;
                    spawnPos.y = lastPos.y;
                }
            }
            // Pass on output settings
            if (spawnedAgent.TryGetBones(out spawnedBn))
            {
                // The root is set to the origin and posBone then takes the world position, so for
                // boned agents the spawn point is carried by the bone.
                spawnedAgent.transform.position = Vector3.zero;
                //Reset first so it can catch up with animation
                if (recycled)
                {
                    spawnedBn.WhenRecycled();
                }
                spawnedBn.posBone.position = spawnPos;
            }
            else
            {
                spawnedAgent.transform.position = spawnPos;
            }
            // Team and context are set before Initiate so initialization sees the caller's values.
            spawnedAgent.gameteam = ga.gameteam;
            spawnedAgent.AssignContext(ga.Context);
            spawnedAgent.Initiate(recycled, false);

            // Pass on skin settings
            GameAgentSkins mySkins, newSkins;
            // A skin is passed on only when both agents have a skins component; otherwise this
            // step is skipped.
            if (ga.TryGetSkins(out mySkins))
            {
                if (spawnedAgent.TryGetSkins(out newSkins))
                {
                    newSkins.ApplySkin(mySkins.lastSkinRef, mySkins.lastColorApplied);// Spawned agent may not have a skin set
                }
            }
            // Pass on combat settings
            var gacCfg = new GameAgentCombat.ConfigureMessage()
            {
                setPlayerIndex = setPlayerIndex,
                setAttackTeam = setAttackTeam,
                setDefendTeam = setDefendTeam,
                setProjectileLevel = setProjectileLevel,
                setDirection = setDirection,
                setRedirect = setRedirect,
                gotSpawned = true,
                playerIndex = Mathf.RoundToInt(playerIndex.GetValue(ga)),
                attackTeam = Mathf.RoundToInt(attackTeam.GetValue(ga)),
                defendTeam = Mathf.RoundToInt(defendTeam.GetValue(ga)),
                projectileLevel = Mathf.RoundToInt(projectileLevel.GetValue(ga)),
                direction = direction.GetValue(ga),
                redirect = new Vector2(redirectX.GetValue(ga), redirectY.GetValue(ga)),
            };
            GameAgentData gad;
            // Data writes happen before ConfigMessageAgent. An empty id is skipped, and when ids
            // repeat the later write wins, so an added entry overrides the primary value for the
            // same id.
            if (spawnedAgent.TryGetData(out gad))
            {
                if (!string.IsNullOrEmpty(spawnedAgentDataId))
                    gad.SetFloat(gad.GetFloatId(spawnedAgentDataId), spawnedAgentDataSetValue.GetValue(ga));

                // Each entry is evaluated against the spawning agent, not the spawned one.
                for (int i = 0; i < addedSpawnedData.Length; i++)
                {
                    AddedSpawnedData asd = addedSpawnedData[i];
                    if (!string.IsNullOrEmpty(asd.spawnedAgentDataId))
                        gad.SetFloat(gad.GetFloatId(asd.spawnedAgentDataId), asd.spawnedAgentDataSetValue.GetValue(ga));
                }
            }
            spawnedAgent.ConfigMessageAgent(gacCfg);
            // Reports the spawned agent's order of addition back through the output source, for
            // later actions of the caller to read.
            resultOrderAdded.SetValue(spawnedAgent.addedToContextOrder, ga);
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            // Two leading ints act as a header. ReadSerial discards the first and uses the second,
            // currently 2, to decide which trailing fields are present.
            w.AddInt(69);
            w.AddInt(2);
            w.AddString(bank);
            w.AddString(id);
            w.AddString(bone);
            w.AddVector3(localoffset);
            w.AddVector3(worldoffset);
            // Booleans are written as 7 or 0 and read back as "greater than zero".
            w.AddInt(customSpawnMovement ? 7 : 0);
            // Null arrays and null path entries are replaced in place before writing, so
            // serializing also normalizes the object.
            if (csm == null)
                csm = new SpawnMovement[0];
            w.AddInt(csm.Length);
            for (int i = 0; i < csm.Length; i++)
            {
                if (csm[i] == null)
                    csm[i] = new SpawnMovement();

                csm[i].WriteSerial(w);
            }
            w.AddString(spawnedAgentDataId);
            // Must run before any container is written, since the containers may not exist yet on
            // a newly made action.
            EnsureFSC();
            spawnedAgentDataSetValue.WriteSerial(w);
            resultOrderAdded.WriteSerial(w);

            // The six set-flags are packed into bits 0 through 5 of one byte, written as an int,
            // and unpacked in the same bit order.
            byte b = 0;
            b = ByteUtility.SetBit(b, 0, setPlayerIndex);
            b = ByteUtility.SetBit(b, 1, setAttackTeam);
            b = ByteUtility.SetBit(b, 2, setDefendTeam);
            b = ByteUtility.SetBit(b, 3, setProjectileLevel);
            b = ByteUtility.SetBit(b, 4, setDirection);
            b = ByteUtility.SetBit(b, 5, setRedirect);
            w.AddInt(b);
            playerIndex.WriteSerial(w);
            attackTeam.WriteSerial(w);
            defendTeam.WriteSerial(w);
            projectileLevel.WriteSerial(w);
            direction.WriteSerial(w);
            redirectX.WriteSerial(w);
            redirectY.WriteSerial(w);
            // Written after the core fields and read only when the version is above 0.
            w.AddInt(exactSpawn ? 7 : 0);

            if (addedSpawnedData == null)
                addedSpawnedData = new AddedSpawnedData[0];

            // The count comes first so the reader can size the array; each entry is an id followed
            // by its container.
            w.AddInt(addedSpawnedData.Length);
            for (int i = 0; i < addedSpawnedData.Length; i++)
            {
                w.AddString(addedSpawnedData[i].spawnedAgentDataId);
                addedSpawnedData[i].spawnedAgentDataSetValue.WriteSerial(w);
            }
        }
        /// <summary>
        /// Rebuilds the action in exactly the write order, so any field added to WriteSerial must
        /// be added here in the same position.
        /// </summary>
        public static SASpawnAgent2 ReadSerial(BulkSerialize.Reader r)
        {
            int version1 = r.GetNextInt();
            int version2 = r.GetNextInt();
            SASpawnAgent2 n = new SASpawnAgent2();
            n.bank = r.GetNextString();
            n.id = r.GetNextString();
            n.bone = r.GetNextString();
            n.localoffset = r.GetNextVector3();
            n.worldoffset = r.GetNextVector3();
            // Accepts any positive int as true, not only 7.
            n.customSpawnMovement = r.GetNextInt() > 0;
            int path = r.GetNextInt();
            n.csm = new SpawnMovement[path];
            for (int i = 0; i < path; i++)
            {
                SpawnMovement cPath = new SpawnMovement();
                cPath.ReadSerial(r);
                n.csm[i] = cPath;
            }
            n.spawnedAgentDataId = r.GetNextString();
            n.spawnedAgentDataSetValue = FloatSourceContainer.ReadSerial(r);
            n.resultOrderAdded = FloatSourceContainer.ReadSerial(r);

            byte b = (byte)r.GetNextInt();
            n.setPlayerIndex = ByteUtility.GetBit(b, 0);
            n.setAttackTeam = ByteUtility.GetBit(b, 1);
            n.setDefendTeam = ByteUtility.GetBit(b, 2);
            n.setProjectileLevel = ByteUtility.GetBit(b, 3);
            n.setDirection = ByteUtility.GetBit(b, 4);
            n.setRedirect = ByteUtility.GetBit(b, 5);
            n.playerIndex = FloatSourceContainer.ReadSerial(r);
            n.attackTeam = FloatSourceContainer.ReadSerial(r);
            n.defendTeam = FloatSourceContainer.ReadSerial(r);
            n.projectileLevel = FloatSourceContainer.ReadSerial(r);
            n.direction = FloatSourceContainer.ReadSerial(r);
            n.redirectX = FloatSourceContainer.ReadSerial(r);
            n.redirectY = FloatSourceContainer.ReadSerial(r);
            // Version 0 data ends after redirectY and leaves exactSpawn false. Data below version
            // 2 gets an empty added-data array, so the loops in PrepareAction and Happen have
            // something to iterate.
            if (version2 > 0)
            {
                n.exactSpawn = r.GetNextInt() > 0;
            }
            if (version2 > 1)
            {
                int asdl = r.GetNextInt();
                n.addedSpawnedData = new AddedSpawnedData[asdl];
                for (int i = 0; i < asdl; i++)
                {
                    AddedSpawnedData asd = new AddedSpawnedData();
                    asd.spawnedAgentDataId = r.GetNextString();
                    asd.spawnedAgentDataSetValue = FloatSourceContainer.ReadSerial(r);
                    n.addedSpawnedData[i] = asd;
                }
            }
            else
            {
                n.addedSpawnedData = new AddedSpawnedData[0];
            }

            return n;
        }

        /// <summary>
        /// Template id inside the bank.
        /// </summary>
        public string id = string.Empty;
        /// <summary>
        /// Bone name, local offset and world offset are used only when customSpawnMovement is
        /// false.
        /// </summary>
        public string bone = string.Empty;
        public Vector3 localoffset = Vector3.zero;
        public Vector3 worldoffset = Vector3.zero;
        /// <summary>
        /// Primary data key for spawnedAgentDataSetValue, applied before the addedSpawnedData
        /// entries.
        /// </summary>
        public string spawnedAgentDataId = string.Empty;

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                GUILayout.Label("Spawn an agent from a bank with optional dictionary for settings");
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Label("Bank");
                    bank = ed.TextFieldPick(bank, "agb", GUILayout.MaxWidth(150));
                    GUILayout.Label("Id");
                    // The id picker is scoped to the currently chosen bank, so changing the bank
                    // changes which ids are offered.
                    id = ed.TextFieldPickArticle(bank, id, GUILayout.MaxWidth(150));
                });
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Label("Custom spawn path");
                    customSpawnMovement = ed.Toggle(customSpawnMovement);
                    GUILayout.Label("Exact Spawn");
                    exactSpawn = ed.Toggle(exactSpawn);
                });
                // Makes sure the path list exists before its length is read, even when custom
                // movement is off.
                if (csm == null)
                    csm = new SpawnMovement[0];
                if (customSpawnMovement)
                {
                    ed.Vertical(0, RR =>
                    {
                        // Button presses are only recorded inside the loop and applied after it,
                        // so the array is not resized while it is being drawn.
                        int moveup = -1;
                        int remove = -1;
                        int cpll = csm.Length;
                        for (int i = 0; i < cpll; i++)
                        {
                            ed.Horizontal(0, rrr =>
                            {
                                csm[i].EditDraw(ed);
                                // Up records i and Down records i + 1, and both are then handled
                                // as "swap with the previous". With 4 entries, Down on index 2
                                // swaps 3 and 2; Up on index 0 gives 0 and Down on index 3 gives
                                // 4, and both fall outside the accepted range and do nothing.
                                if (GUILayout.Button(ed.Up, GUILayout.Width(20)))
                                {
                                    moveup = i;
                                }
                                if (GUILayout.Button(ed.Down, GUILayout.Width(20)))
                                {
                                    moveup = i + 1;
                                }
                                if (GUILayout.Button(ed.Del, GUILayout.Width(20)))
                                {
                                    remove = i;
                                }
                            });
                        }
                        // Add runs before the swap and removal, but those use cpll, the length
                        // from before the add, so the new entry cannot be moved or removed in the
                        // same frame.
                        if (GUILayout.Button(ed.Add))
                        {
                            ArrayUtility.AddObjectToArray(new SpawnMovement(), csm, out csm);
                        }
                        if (moveup >= 1 && moveup < cpll)
                        {
                            SpawnMovement cPath = csm[moveup];
                            csm[moveup] = csm[moveup - 1];
                            csm[moveup - 1] = cPath;
                        }
                        if (remove >= 0 && remove < cpll)
                        {
                            ArrayUtility.RemoveIndexFromArray(remove, csm, out csm);
                        }
                        GUILayout.Space(20);
                    });
                }
                else
                {
                    ed.Horizontal(0, rr =>
                    {
                        GUILayout.Label("Spawn on bone");
                        bone = ed.TextFieldPick(bone, "bone", GUILayout.MaxWidth(150));
                    });
                    ed.Horizontal(0, rr =>
                    {
                        ed.Vertical(100, rrr =>
                        {
                            localoffset = ed.Vector3Field("Local offset", (Vector3)localoffset);
                        });
                        ed.Vertical(100, rrr =>
                        {
                            worldoffset = ed.Vector3Field("World offset", (Vector3)worldoffset);
                        });
                    });
                }
                // Ensures the containers drawn below exist before their EditDraw calls.
                EnsureFSC();
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Label("Spawned Agent Data ID");
                    spawnedAgentDataId = ed.TextField(spawnedAgentDataId);
                    spawnedAgentDataSetValue.EditDraw(ed);
                });
                if (addedSpawnedData == null)
                    addedSpawnedData = new AddedSpawnedData[0];
                int removeasd = -1;
                for (int i1 = 0; i1 < addedSpawnedData.Length; i1++)
                {
                    // Because the entry is a struct copy, the edited id is kept only because it is
                    // written back into the array after the row is drawn.
                    AddedSpawnedData asd = addedSpawnedData[i1];
                    ed.Horizontal(0, rr =>
                    {
                        GUILayout.Label("Spawned Agent Data ID " + (i1 + 1));
                        asd.spawnedAgentDataId = ed.TextField(asd.spawnedAgentDataId);
                        asd.spawnedAgentDataSetValue.EditDraw(ed);
                        if (GUILayout.Button("X", GUILayout.Width(35)))
                        {
                            removeasd = i1;
                        }
                    });

                    addedSpawnedData[i1] = asd;
                }
                // At most one entry is removed per frame, after every row has been drawn.
                if (removeasd > -1)
                {
                    ArrayUtility.RemoveIndexFromArray(removeasd, addedSpawnedData, out addedSpawnedData);
                }

                if (GUILayout.Button("Add data"))
                {
                    // New entries start with an empty id, so Happen skips them until an id is
                    // entered.
                    ArrayUtility.AddObjectToArray(new AddedSpawnedData()
                    {
                        spawnedAgentDataId = string.Empty,
                        spawnedAgentDataSetValue = new FloatSourceContainer(new FloatSource()),
                    }, addedSpawnedData, out addedSpawnedData);
                }
                GUILayout.Space(5);
                ed.Horizontal(0, rr =>
                {
                    ed.DrawCustomBox(rr);
                    setPlayerIndex = ed.Toggle(setPlayerIndex);
                    GUILayout.Label("Set Player Index");
                    // The value editor is shown only when its flag is on, but the container is
                    // still evaluated and serialized when the flag is off.
                    if (setPlayerIndex)
                    {
                        playerIndex.EditDraw(ed);
                    }
                    GUILayout.FlexibleSpace();
                });
                ed.Horizontal(0, rr =>
                {
                    ed.DrawCustomBox(rr);
                    setAttackTeam = ed.Toggle(setAttackTeam);
                    GUILayout.Label("Set Attack Team");
                    if (setAttackTeam)
                    {
                        attackTeam.EditDraw(ed);
                    }
                    GUILayout.FlexibleSpace();
                });
                ed.Horizontal(0, rr =>
                {
                    ed.DrawCustomBox(rr);
                    setDefendTeam = ed.Toggle(setDefendTeam);
                    GUILayout.Label("Set Defend Team");
                    if (setDefendTeam)
                    {
                        defendTeam.EditDraw(ed);
                    }

                    GUILayout.FlexibleSpace();
                });
                ed.Horizontal(0, rr =>
                {
                    ed.DrawCustomBox(rr);
                    setProjectileLevel = ed.Toggle(setProjectileLevel);
                    GUILayout.Label("Set Projectile Level");
                    if (setProjectileLevel)
                    {
                        projectileLevel.EditDraw(ed);
                    }

                    GUILayout.FlexibleSpace();
                });
                ed.Horizontal(0, rr =>
                {
                    ed.DrawCustomBox(rr);
                    setDirection = ed.Toggle(setDirection);
                    GUILayout.Label("Set Direction");
                    if (setDirection)
                    {
                        direction.EditDraw(ed);
                    }

                    GUILayout.FlexibleSpace();
                });
                ed.Horizontal(0, rr =>
                {
                    ed.DrawCustomBox(rr);
                    setRedirect = ed.Toggle(setRedirect);
                    GUILayout.Label("Set Redirect");
                    // Redirect uses two sources that Happen combines into one Vector2.
                    if (setRedirect)
                    {
                        redirectX.EditDraw(ed);
                        redirectY.EditDraw(ed);
                    }

                    GUILayout.FlexibleSpace();
                });
                GUILayout.Space(5);
                // Draws the output source that receives addedToContextOrder after each spawn.
                GUILayout.Label("Spawned agent order added result in");
                resultOrderAdded.EditDraw(ed);
            });
        }
    }
}
