/*
 * Exercises the match's collision geometry and its small runtime types on their own, without a
 * running match. Each stage test builds a GameObject with a 2D collider and a stage source.
 * StageFrom then calls PrepareStage, Prepare, Activate and UpdateStage in that order. The test
 * reads the lines back with ReadyStage, or queries them through CheckStage, CheckTouch, HitStage
 * or TryMovement.TryMove. Every test that creates GameObjects or registers resources calls
 * Player.Reset first. The other tests cover AABB2D boxes, segment intersection, environment FX
 * triggers, position tweens and the sound bank's once-per-frame blocking.
 */
using System.Linq;
using Melvorio;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The match's geometry and data types through the game's callers: stage sources feeding
    /// GameStage, movement through it, environment FX crossings, tweens and sounds.
    /// </summary>
    public class MatchGeometryTests
    {
        /// <summary>
        /// Compares by distance under 1e-4 instead of exact equality, because these positions come
        /// out of float arithmetic. On failure the message prints both vectors.
        /// </summary>
        static void Near(Vector2 expected, Vector2 actual)
        {
            Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");
        }

        // Left wall down to the floor at y 0, the floor from x -5 to 5, the right wall up.
        static readonly Vector2[] Ground = { new Vector2(-5f, 5f), new Vector2(-5f, 0f), new Vector2(5f, 0f), new Vector2(5f, 5f) };

        /// <summary>
        /// A stage object as GameAgentStage drives it: Prepare, Activate, then the stage update.
        /// </summary>
        static GameStage StageFrom(MonoStageSource source)
        {
            var stage = new GameStage();
            stage.PrepareStage();
            source.Prepare(stage);
            source.Activate(stage);
            stage.UpdateStage();
            return stage;
        }

        /// <summary>
        /// Builds a ground object whose EdgeCollider2D points are the polyline. The source's type
        /// is ANY, and the first test shows each segment coming back typed by its direction, as
        /// WALL_L, FLOOR or WALL_R.
        /// </summary>
        static EdgeStageSource Edge(params Vector2[] points)
        {
            var go = new GameObject("ground");
            go.AddComponent<EdgeCollider2D>().points = points;
            var source = go.AddComponent<EdgeStageSource>();
            source.ecss = new EdgeColliderStageSource { type = StageLine.WallType.ANY };
            return source;
        }

        [Fact]
        public void EdgeColliderGivesTheWallsAndFloorGameStageHits()
        {
            Player.Reset();
            GameStage stage = StageFrom(Edge(Ground));
            // Ground has four points and so three segments, which is why count is 3. Each normal
            // faces the open side: right for the left wall, up for the floor, left for the right
            // wall.
            StageLine[] lines = stage.ReadyStage(out int count);
            Assert.Equal(3, count);
            Assert.Equal(new[] { StageLine.WallType.WALL_L, StageLine.WallType.FLOOR, StageLine.WallType.WALL_R }, lines.Take(3).Select(l => l.type));
            Near(Vector2.right, lines[0].normal);
            Near(Vector2.up, lines[1].normal);
            Near(Vector2.left, lines[2].normal);

            // A ray from (0, 3) with delta (0, -6) ends at y -3, so it crosses the floor at the
            // origin. A ray from (0, 2) with delta (10, 0) reaches x 10 and stops at the right
            // wall, at (5, 2). The type mask limits which lines may count.
            Assert.True(stage.CheckStage(new Vector2(0f, 3f), new Vector2(0f, -6f), StageLine.WallType.FLOOR, out Vector2 floorHit));
            Near(Vector2.zero, floorHit);
            Assert.True(stage.CheckStage(new Vector2(0f, 2f), new Vector2(10f, 0f), StageLine.WallType.WALLS, out Vector2 wallHit));
            Near(new Vector2(5f, 2f), wallHit);
            // Lines are one-sided: coming up through the floor hits nothing.
            Assert.False(stage.CheckStage(new Vector2(0f, -1f), new Vector2(0f, 3f), StageLine.WallType.ANY));

            // CheckTouch returns the line touched, and matching order_added shows it is the floor,
            // lines[1]. The first quad spans y 1 to -0.5 and straddles the floor. The second spans
            // y 3 to 1, wholly above it, so the returned line is not Active.
            Assert.Equal(lines[1].order_added, stage.CheckTouch(new Vector2(0f, 1f), new Vector2(0f, -0.5f), new Vector2(-0.5f, 0.2f), new Vector2(0.5f, 0.2f), StageLine.WallType.FLOOR, false).order_added);
            Assert.False(stage.CheckTouch(new Vector2(0f, 3f), new Vector2(0f, 1f), new Vector2(-0.5f, 2f), new Vector2(0.5f, 2f), StageLine.WallType.ANY, false).Active);
        }

        [Fact]
        public void QuadMovedThroughTheStageLandsOnTheFloorAndStopsAtTheWall()
        {
            Player.Reset();
            GameStage stage = StageFrom(Edge(Ground));
            // The quad starts at y 3 and is asked to move 10 down, but it stops at the floor. The
            // y check uses two decimals, so the thousandth back-off still passes.
            Vector2 landed = TryMovement.TryMove(stage, new Vector2(0f, 3f), new Vector2(0f, -10f), 2f, 1f);
            // After a hit the stage backs the quad off a thousandth along its move.
            Assert.Equal(0f, landed.y, 2);
            // Moving right by 20 from x 0 would reach 20. The wall at x 5 stops the quad's right
            // point, which puts the position at 5 - 0.5 = 4.5.
            Vector2 stopped = TryMovement.TryMove(stage, new Vector2(0f, 1f), new Vector2(20f, 0f), 2f, 1f);
            // The quad's right point is half its width ahead of its position.
            Assert.Equal(4.5f, stopped.x, 2);
        }

        [Fact]
        public void MovedPlatformCarriesWhatStandsOnIt()
        {
            Player.Reset();
            // A single segment from (-2, 0) to (2, 0) gives one floor line, at index 0. The
            // movement state stands on it at ratio 0.5, its midpoint at the origin.
            EdgeStageSource platform = Edge(new Vector2(-2f, 0f), new Vector2(2f, 0f));
            GameStage stage = StageFrom(platform);
            StageLine floor = stage.ReadyStage(out _)[0];
            var state = new GameStage.MovementState();
            state.SetNewParent(floor);
            state.atRatio = 0.5f;

            // Moving the platform's transform, then calling UpdLines and UpdateStage, publishes
            // the moved line. GetStageLine fetches it by its unchanged order_added. It reports
            // Moving, and at ratio 0.5 it gives (1, 0.5), which is where the old midpoint has
            // gone.
            platform.transform.position = new Vector3(1f, 0.5f, 0f);
            platform.UpdLines(stage);
            stage.UpdateStage();
            StageLine moved = stage.GetStageLine(floor.order_added);
            Assert.True(moved.Moving);
            Near(new Vector2(1f, 0.5f), moved.Movement(0.5f, true));

            // The state is pointed at the fetched line before TrackParent. It stays grounded and
            // its worldPos follows the platform to (1, 0.5).
            state.parent = moved;
            state.TrackParent(stage, null);
            Assert.True(state.grounded);
            Near(new Vector2(1f, 0.5f), state.worldPos);
        }

        [Fact]
        public void PolygonNormalsPointOutWhicheverWayItWinds()
        {
            Player.Reset();
            // Runs the same checks on the square wound one way and then reversed. This shows that
            // the outward normals and the types do not depend on winding.
            foreach (bool reversed in new[] { false, true })
            {
                var square = new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) };
                if (reversed)
                {
                    System.Array.Reverse(square);
                }
                var go = new GameObject("block");
                go.AddComponent<PolygonCollider2D>().points = square;
                var source = go.AddComponent<PolygonStageSource>();
                source.pcss = new PolygonColliderStageSource { type = StageLine.WallType.ANY, solid = StageLine.Solidity.FALL };
                GameStage stage = StageFrom(source);
                StageLine[] lines = stage.ReadyStage(out int count);
                Assert.Equal(4, count);
                // The square is centred on the origin, so start + end is twice the edge's midpoint
                // and points out of the square. A positive dot product with it means the normal
                // faces outward. OR-ing the four types together must give ANY.
                Assert.All(lines.Take(4), l => Assert.True(Vector2.Dot(l.normal, l.start + l.end) > 0f));
                Assert.Equal(StageLine.WallType.ANY, lines.Take(4).Aggregate(StageLine.WallType.NONE, (t, l) => t | l.type));

                // A FALL platform catches a drop unless the mover falls through.
                var box = AABB2D.Default;
                // The box spans the drop from (0, 3) down to the origin. The FALL-solid top edge
                // catches it. With the last argument true, the same query passes through and
                // returns false.
                box.Include(new Vector2(0f, 3f), new Vector2(0f, 0f));
                Assert.True(stage.HitStage(StageLine.WallType.FLOOR, box, new Vector2(0f, 3f), Vector2.zero, out _, out _, out StageLine hit));
                Assert.Equal(StageLine.Solidity.FALL, hit.Solid);
                Assert.False(stage.HitStage(StageLine.WallType.FLOOR, box, new Vector2(0f, 3f), Vector2.zero, out _, out _, out _, true));
            }
        }

        [Fact]
        public void StageCpuHintFollowsItsExtents()
        {
            Player.Reset();
            // A new GameObject's transform starts at the origin. With the second extent at (4, 1),
            // the box is 4 wide. After moving the first extent to (-2, -1) and rebuilding, it
            // spans x -2 to 4: width 6, centre (1, 0).
            var hint = new GameObject("hint").AddComponent<StageCPUInfo>();
            hint.extents = new[] { new GameObject("l").transform, new GameObject("r").transform };
            hint.extents[1].position = new Vector3(4f, 1f, 0f);
            var stage = new GameStage { cpuInfos = new[] { hint } };
            stage.RebuildStageCPUInfo();
            Assert.Equal(4f, hint.BoundingBox.width);
            hint.extents[0].position = new Vector3(-2f, -1f, 0f);
            stage.RebuildStageCPUInfo();
            Assert.Equal(6f, hint.BoundingBox.width);
            Near(new Vector2(1f, 0f), hint.BoundingBox.center);
        }

        [Fact]
        public void BoxesGrowFromEmptyAndClipSegments()
        {
            // Default is empty and intersects nothing, not even the 2 by 2 box around the origin.
            // The constructor's numbers read top, bottom, left, right, as the asserts below bear
            // out. For example, (1, 0, 3, 4) lies at x 3 to 4.
            AABB2D box = AABB2D.Default;
            Assert.False(box.Intersects(new AABB2D(1f, -1f, -1f, 1f)));
            // Including (-2, 1) and (2, -1) gives x -2 to 2 and y -1 to 1. Including Default
            // afterwards changes nothing, so the width stays 4 and the height 2.
            box.Include(new Vector2(-2f, 1f), new Vector2(2f, -1f));
            box.Include(AABB2D.Default);
            Assert.Equal(4f, box.width);
            Assert.Equal(2f, box.height);
            // The box at x 2 to 3, y 1 to 3 only touches the corner (2, 1) and still counts as
            // intersecting. XdistTo is signed: a box at x 3 to 4 is 1 to the right, and one at x
            // -4 to -3 gives -1 on the left. The point box (5, 5) lies 3 across and 4 up from the
            // corner (2, 1), so the distance is 5.
            Assert.True(box.Intersects(new AABB2D(3f, 1f, 2f, 3f)));
            Assert.Equal(1f, box.XdistTo(new AABB2D(1f, 0f, 3f, 4f)));
            Assert.Equal(-1f, box.XdistTo(new AABB2D(1f, 0f, -4f, -3f)));
            Assert.Equal(5f, box.DistanceTo(new AABB2D(5f, 5f, 5f, 5f)), 4);

            // The segment from (-4, 0) to the origin starts outside and ends inside. It enters at
            // the left edge, x -2. Since it never leaves the box, leave is its end point. The
            // segment at y 3 passes above the box and misses it.
            Assert.True(box.IntersectsLineSegment(new Vector2(-4f, 0f), Vector2.zero, out bool in0, out bool in1, out Vector2 enter, out Vector2 leave));
            Assert.False(in0);
            Assert.True(in1);
            Near(new Vector2(-2f, 0f), enter);
            Near(Vector2.zero, leave);
            Assert.False(box.IntersectsLineSegment(new Vector2(-4f, 3f), new Vector2(4f, 3f)));
        }

        [Fact]
        public void SegmentsMeetInAPointOrOverlap()
        {
            // The return value counts the results. It is 1 for a single crossing, here at the
            // origin. It is 2 for collinear overlap, with the overlap's ends (2, 0) and (4, 0). It
            // is 0 for parallel segments. It is also 0 when the lines would cross at (1.5, 1.5),
            // which lies beyond the first segment's end.
            Assert.Equal(1, LineMath.intersect2D_2Segments(new Vector2(-1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), out Vector2 p, out _));
            Near(Vector2.zero, p);
            Assert.Equal(2, LineMath.intersect2D_2Segments(Vector2.zero, new Vector2(4f, 0f), new Vector2(2f, 0f), new Vector2(6f, 0f), out Vector2 a, out Vector2 b));
            Near(new Vector2(2f, 0f), a);
            Near(new Vector2(4f, 0f), b);
            Assert.Equal(0, LineMath.intersect2D_2Segments(Vector2.zero, new Vector2(4f, 0f), new Vector2(0f, 1f), new Vector2(4f, 1f), out _, out _));
            Assert.Equal(0, LineMath.intersect2D_2Segments(Vector2.zero, new Vector2(1f, 1f), new Vector2(3f, 0f), new Vector2(0f, 3f), out _, out _));
        }

        [Fact]
        public void MoverWalkingIntoATriggerBreaksItsProp()
        {
            Player.Reset();
            // The trigger's extents make a box from (-1, -1) to (1, 1). The enter rule's dot check
            // uses Larger against Vector2.right, and the mover will travel along +x from x -3.
            // ExitRules is an empty array, so only entering acts.
            var trigger = new GameObject("trigger").AddComponent<EnvironmentFXTrigger>();
            trigger.extents = new[] { new GameObject("a").transform, new GameObject("b").transform };
            trigger.extents[0].position = new Vector3(-1f, -1f, 0f);
            trigger.extents[1].position = new Vector3(1f, 1f, 0f);
            var prop = new GameObject("vase");
            var spawner = new GameObject("spawner").AddComponent<EnvironmentFXSpawner>();
            spawner.triggers = new[] { trigger };
            spawner.EnterRules = new[] { new EnvironmentFXSpawner.SpawnRule { spawn = true, checkdot = true, checkdotway = CheckThing.CheckWay.Larger, checkdotagainst = Vector2.right, destructibleObject = prop } };
            spawner.ExitRules = new EnvironmentFXSpawner.SpawnRule[0];
            var mover = new GameObject("mover").AddComponent<EnvironmentFXMovement>();
            mover.transform.position = new Vector3(-3f, 0f, 0f);

            // The first update sees the mover outside the trigger. Only after it moves to the
            // origin and a second update runs does it count in, and the rule deactivates the prop.
            EnvironmentFXSystem.UpdateEnvironmentFX();
            Assert.False(mover.CountMeIn);
            mover.transform.position = Vector3.zero;
            EnvironmentFXSystem.UpdateEnvironmentFX();
            Assert.True(mover.CountMeIn);
            Assert.False(prop.activeSelf);
        }

        [Fact]
        public void TweenEasesOverItsLength()
        {
            Player.Reset();
            var fx = new GameObject("tween").AddComponent<TwPosFX>();
            // With the default curve, x rises evenly: 1 of the 2 seconds gives 2, and 2 seconds
            // give the full 4.
            fx.length = 2f;
            fx.tweenPos1 = new Vector3(4f, 0f, 0f);
            fx.restart();
            fx.upd(1f);
            Assert.Equal(2f, fx.transform.localPosition.x, 4);
            fx.upd(1f);
            Assert.Equal(4f, fx.transform.localPosition.x, 4);
            // Flat tangents ease in and out: a quarter of the way in is 3t^2 - 2t^3 = 0.15625.
            fx.curve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 0f), new Keyframe(1f, 1f, 0f, 0f));
            // An elapsed time of 0.5 out of 2 is t = 0.25. Through the eased curve that is 0.15625
            // of the way to 4, which is 0.625.
            fx.SetElapsed(0.5f);
            Assert.Equal(0.625f, fx.transform.localPosition.x, 4);
        }

        [Fact]
        public void SoundPlaysWithItsLayerOncePerFrame()
        {
            Player.Reset();
            var source = new GameObject("SFX_AS").AddComponent<AudioSource>();
            // Both sound-source resource paths point at the one registered AudioSource object.
            // Each clip is one second long: 44100 samples, mono, at 44100 Hz.
            Player.RegisterResource("Sound/SFX_AS", source.gameObject);
            Player.RegisterResource("Sound/SCSFX_AS", source.gameObject);
            var hit = ScriptableObject.CreateInstance<GameSFX>();
            hit.clips = new[] { AudioClip.Create("hit", 44100, 1, 44100, false) };
            hit.layeredSound = ScriptableObject.CreateInstance<GameSFX>();
            hit.layeredSound.clips = new[] { AudioClip.Create("ring", 44100, 1, 44100, false) };
            var bank = new GameObject("bank").AddComponent<GameSFXBank>();
            bank.entries = new[] { new GameSFXBank.SFXEntry { id = "hit", sfx = hit } };

            // Two plays in the same frame start the clip once, and its layered sound once. After
            // ClearPlaybackBlocking, another play starts a second source with the same clip.
            bank.PlaySFX("hit");
            bank.PlaySFX("hit");
            Assert.Equal(1, Playing(hit.clips[0]));
            Assert.Equal(1, Playing(hit.layeredSound.clips[0]));
            GameSFX.ClearPlaybackBlocking();
            bank.PlaySFX("hit");
            Assert.Equal(2, Playing(hit.clips[0]));
        }

        static int Playing(AudioClip clip)
        {
            // Counts the pooled sources that hold this clip and are playing.
            return AudioSourcePool.SFXs.Count(s => s.clip == clip && s.isPlaying);
        }
    }
}
