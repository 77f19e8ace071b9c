/*
 * Spawns a copy of a prefab agent looked up by bank and id, reusing a recycled instance when the
 * context has one, and places it at a point derived from the spawner's bones. The spawn point
 * comes either from a single bone plus offsets or from a chain of SpawnMovement steps, each passed
 * through TryMovement on the stage. After placement the new agent takes the spawner's team,
 * context and skin, receives the configured message, and its context order is written into a float
 * source. PrepareAction must run before Happen, and serialization writes and reads the fields in
 * one fixed order with a version number.
 */
using System;
using UnityEngine;
namespace Melvorio
{
    public class SASpawnAgent : StateAction
    {
        public string bank = string.Empty;
        public string id = string.Empty;
        public string bone = string.Empty;
        public Vector3 localoffset = Vector3.zero;
        public Vector3 worldoffset = Vector3.zero;
        public SAGUAMessageObject gmo = new SAGUAMessageObject();
        public bool customSpawnMovement = false;
        public SpawnMovement[] csm;

        /// <summary>
        /// Receives the spawned agent's addedToContextOrder; EnsureFSC creates a default container
        /// when none exists so writing and editing always have one.
        /// </summary>
        public FloatSourceContainer resultOrderAdded;
        private void EnsureFSC()
        {
            if(resultOrderAdded == null)
            {
                resultOrderAdded = new FloatSourceContainer(new FloatSource());
            }
        }

        public override void PrepareAction(GameAgent ga)
        {
            // Both the result container and the message object are prepared against the spawner
            // before any Happen call uses them.
            resultOrderAdded.PrepareFS(ga);
            gmo.Prepare(ga);
        }
        
        public override void Happen(GameAgent ga)
        {
            // An unknown bank or id ends the action silently and nothing is spawned.
            if (!ga.spawnAgents.Banks.ContainsKey(bank))
            {
                return;
            }
            if (!ga.spawnAgents.Banks[bank].Gas.ContainsKey(id))
            {
                return;
            }
            GameAgent prefab = ga.spawnAgents.Banks[bank].Gas[id];
            GameAgent res;
            bool isRecycled = false;
            // A recycled instance is looked up by the prefab's GameUID; a fresh instance copies
            // that GameUID. Both paths reparent under the context while keeping world position.
            if (!ga.Context.agentrecycling.TryGetRecycledAgent(prefab.GameUID, out res))
            {
                res = UnityEngine.Object.Instantiate(prefab);
                res.SetGameUID(prefab.GameUID);
                res.transform.SetParent(ga.Context.transform, true);
            }
            else
            {
                res.transform.SetParent(ga.Context.transform, true);
                // isRecycled is passed on to the bones reset and to Initiate below, so the reused
                // agent can reset its state.
                res.WhenRecycled();
                isRecycled = true;
            }

            // Agent spawn position
            Vector3 spawn = ga.transform.position;
            
            GameAgentBones parentbones;
            // Without bones the spawner's own transform position is used unchanged; with bones the
            // default becomes posBone.
            if (ga.TryGetBones(out parentbones))
            {
                spawn = parentbones.posBone.position;

                if (customSpawnMovement)
                {
                    // Each step starts from where the previous one ended, beginning at rotateBone.
                    // Casting to Vector2 drops z, so only x and y are replaced at the end and z
                    // stays from posBone.
                    int n = csm.Length;
                    Vector2 movingFrom = parentbones.rotateBone.position;
                    for(int i = 0; i < n; ++i)
                    {
                        SpawnMovement mover = csm[i];
                        Vector3 target = movingFrom;
                        int boneid = parentbones.GetBoneId(mover.toBone);
                        // An unknown bone name leaves the target at the previous step's end point,
                        // so only the world offset moves it.
                        if (boneid >= 0)
                        {
                            target = parentbones.GetBone(boneid).TransformPoint(mover.localoffset);
                        }
                        var wld = mover.worldoffset;
                        // The world offset's x is multiplied by ForwardDir, mirroring it for
                        // facing; for example (2,1) with ForwardDir -1 becomes (-2,1).
                        wld.x *= ga.ForwardDir;
                        target += wld;
                        // The point TryMove returns for the move from the current point toward the
                        // target becomes the start of the next step.
                        movingFrom = TryMovement.TryMove(ga.Context.stage, movingFrom, (Vector2)target - movingFrom, 1f, 1f, mover.cfg);
                    }
                    spawn.x = movingFrom.x;
                    spawn.y = movingFrom.y;

                }
                else
                {
                    int boneid = parentbones.GetBoneId(bone);
                    // If the bone is not found, the local offset is ignored and only the mirrored
                    // world offset is added to posBone's position.
                    if (boneid >= 0)
                    {
                        spawn = parentbones.GetBone(boneid).TransformPoint(localoffset);
                    }
                    var wld = worldoffset;
                    wld.x *= ga.ForwardDir;
                    spawn += wld;

                    // The move is taken from rotateBone toward the computed point, and the point
                    // TryMove returns replaces x and y.
                    Vector2 trymoved = TryMovement.TryMove(ga.Context.stage, parentbones.rotateBone.position, spawn - parentbones.rotateBone.position, 1f, 1f);
                    spawn.x = trymoved.x;
                    spawn.y = trymoved.y;
                }
            }
            
            GameAgentBones bones;
            if(res.TryGetBones(out bones))
            {
                // For agents with bones the root transform goes to the origin and posBone carries
                // the spawn position; bones are reset first when recycled so the reset does not
                // overwrite the new position.
                res.transform.position = Vector3.zero;
                if (isRecycled)
                {
                    bones.WhenRecycled();
                }
                bones.posBone.position = spawn;
            }
            else
            {
                res.transform.position = spawn;
            }
            
            // Team and context are assigned before Initiate so initialization sees them.
            res.gameteam = ga.gameteam;
            res.AssignContext(ga.Context);
            res.Initiate(isRecycled, false);
            
            // USE SAME SKIN AS PARENT
            GameAgentSkins skins;
            GameAgentSkins skins2;
            // The skin is copied only when both spawner and spawned agent have skins.
            if (ga.TryGetSkins(out skins) && res.TryGetSkins(out skins2))
            {
                skins2.ApplySkin(skins.lastSkinRef, skins.lastColorApplied);
            }
            
            // Message
            gmo.Message(ga, res);

            // Result
            resultOrderAdded.SetValue(res.addedToContextOrder, ga);
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            // Type tag followed by the format version; ReadSerial discards the tag and checks the
            // version.
            w.AddInt(34);
            w.AddInt(1); // version

            w.AddString(bank);
            w.AddString(id);
            w.AddString(bone);
            w.AddVector3(localoffset);
            w.AddVector3(worldoffset);

            gmo.WriteSerial(w);

            // The flag is written as 7 or 0 and read back as any value above zero.
            w.AddInt(customSpawnMovement == true ? 7 : 0);
            // A null array is written as empty and null entries are replaced with defaults, so the
            // written count always matches the entries that follow.
            if(csm == null) { csm = new SpawnMovement[0]; }
            w.AddInt(csm.Length);
            for(int i = 0; i < csm.Length; ++i)
            {
                if(csm[i] == null) { csm[i] = new SpawnMovement(); }
                csm[i].WriteSerial(w);
            }

            EnsureFSC();
            resultOrderAdded.WriteSerial(w);
        }

        public static SASpawnAgent ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt(); // id
            int version = r.GetNextInt();

            SASpawnAgent res = new SASpawnAgent();
            res.bank = r.GetNextString();
            res.id = r.GetNextString();
            res.bone = r.GetNextString();
            res.localoffset = r.GetNextVector3();
            res.worldoffset = r.GetNextVector3();

            res.gmo = SAGUAMessageObject.ReadSerial(r);

            res.customSpawnMovement = r.GetNextInt() > 0;
            int n = r.GetNextInt();
            res.csm = new SpawnMovement[n];
            for(int i = 0; i < n; ++i)
            {
                SpawnMovement csm = new SpawnMovement();
                csm.ReadSerial(r);
                res.csm[i] = csm;
            }

            // Data written before version 1 has no result container, so a default one is created
            // instead of reading past the data.
            if (version < 1)
            {
                res.EnsureFSC();
                return res;
            }

            res.resultOrderAdded = FloatSourceContainer.ReadSerial(r);


            return res;
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0f, (r) =>
            {
                ed.FontSize(28, () =>{
                    GUILayout.Label("DEPRECATED - MIGRATE TO SASpawnAgent2");
                });
                GUILayout.Label("Spawn an agent from a bank with optional dictionary for settings");
                ed.Horizontal(0f, (rr)=>
                {
                    GUILayout.Label("Bank");
                    bank = ed.TextFieldPick(bank, "agb", GUILayout.MaxWidth(150f));
                    GUILayout.Label("Id");
                    id = ed.TextFieldPickArticle(bank, id, GUILayout.MaxWidth(150f));
                });
                ed.Horizontal(0f, (rr) =>
                {
                    GUILayout.Label("Custom spawn path");
                    customSpawnMovement = ed.Toggle(customSpawnMovement);
                    
                });
                if(csm == null)
                {
                    csm = new SpawnMovement[0];
                }
                if (customSpawnMovement)
                {
                    ed.Vertical(0f, (RR) =>
                    {
                        // Button presses are only recorded during the row loop and applied
                        // afterwards, so the array is not altered while its rows are drawn.
                        int moveup = -1;
                        int remove = -1;
                        int n = csm.Length;
                        for(int i = 0; i < n; ++i)
                        {
                            ed.Horizontal(0f, (rrr) =>
                            {
                                csm[i].EditDraw(ed);
                                // Up on row i records i, which swaps i with i-1; Down records i+1,
                                // which swaps i+1 with i. The bounds check below ignores Up on the
                                // first row and Down on the last.
                                if(GUILayout.Button(ed.Up, GUILayout.Width(20)))
                                {
                                    moveup = i;
                                }
                                if(GUILayout.Button(ed.Down, GUILayout.Width(20)))
                                {
                                    moveup = i + 1;
                                }
                                if(GUILayout.Button(ed.Del, GUILayout.Width(20)))
                                {
                                    remove = i;
                                }
                            });
                        }
                        if(GUILayout.Button(ed.Add))
                        {
                            ArrayUtility.AddObjectToArray(new SpawnMovement(), csm, out csm);
                        }
                        if(moveup >= 1 && moveup < n)
                        {
                            var tslot = csm[moveup];
                            csm[moveup] = csm[moveup - 1];
                            csm[moveup - 1] = tslot;
                        }
                        // Removal uses the length captured before any Add this frame, so an index
                        // in range always refers to an existing entry.
                        if(remove >= 0 && remove < n)
                        {
                            ArrayUtility.RemoveIndexFromArray(remove, csm, out csm);
                        }
                        GUILayout.Space(20);
                    });
                }
                else
                {
                    ed.Horizontal(0f, (rr) =>
                    {
                        GUILayout.Label("Spawn on bone");
                        bone = ed.TextFieldPick(bone, "bone", GUILayout.MaxWidth(150f));
                    });
                    ed.Horizontal(0f, (rr)=>
                    {
                        ed.Vertical(100f, (rrr)=>
                        {
                            localoffset = ed.Vector3Field("Local offset", localoffset, false);
                        });
                        ed.Vertical(100f, (rrr) =>
                        {
                            worldoffset = ed.Vector3Field("World offset", worldoffset, false);
                        });
                    });
                }
                gmo.EditDraw(ed);
                GUILayout.Label("Spawned agent order added result in");
                EnsureFSC();
                resultOrderAdded.EditDraw(ed);
            });
        }
    }

}
