using Moonmail2;
using Moonmail2.Original;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Moonmail2.Tests
{
    // The game's pure rules, called as the duel calls them.
    public class RulesTests
    {
        [Fact]
        public void ShotFliesAndLandsOnFlatGround()
        {
            Vector2 v = MM2Ballistics.Launch(45f, 55f, 1);
            var r = MM2Ballistics.Fly(new Vector2(5f, 1f), v, 0f, x => 0f, null, MM2Ballistics.ProjectileRadius);
            Assert.True(r.landed);
            Assert.True(r.contact.x > 5f && Mathf.Abs(r.contact.y) < 0.3f);
            // A tail wind carries the same shot further.
            var windy = MM2Ballistics.Fly(new Vector2(5f, 1f), v, MM2SolarWind.Acceleration(4), x => 0f, null, MM2Ballistics.ProjectileRadius);
            Assert.True(windy.contact.x > r.contact.x);
            // A carrier standing where the shot lands takes the hit instead of the ground.
            var hit = MM2Ballistics.Fly(new Vector2(5f, 1f), v, 0f, x => 0f, new[] { MM2BodyGeometry.Center(new Vector2(r.contact.x, 0f)) }, MM2Duel.HitRadius + MM2Ballistics.ProjectileRadius);
            Assert.Equal(0, hit.hitBody);
            Assert.True(hit.contact.y > 0.3f);
        }

        [Fact]
        public void SplashFallsOffWithDistance()
        {
            Assert.Equal(MM2Ballistics.DirectDamage, MM2Ballistics.SplashDamage(9f, true));
            Assert.Equal(22f, MM2Ballistics.SplashDamage(0.5f, false));
            Assert.Equal(11f, MM2Ballistics.SplashDamage(2.6f, false), 3);
            Assert.Equal(0f, MM2Ballistics.SplashDamage(5f, false));
        }

        [Fact]
        public void TurnsAlternateSidesAndEndWithAWinner()
        {
            var t = new MM2Teams(2, 2);
            var order = new System.Collections.Generic.List<int> { t.ActiveUnit };
            for (int i = 0; i < 4; i++) { Assert.True(t.Advance()); order.Add(t.ActiveUnit); }
            Assert.Equal(new[] { 0, 2, 1, 3, 0 }, order);
            Assert.False(t.CommitShot(1));
            Assert.True(t.CommitShot(0));
            Assert.False(t.CommitShot(0));
            t.KnockOut(2); t.KnockOut(3);
            Assert.Equal(0, t.Winner);
            Assert.False(t.Advance());
        }

        [Fact]
        public void WindIsGentleOnTheFirstTurnAndDescribed()
        {
            for (int seed = 0; seed < 50; seed++)
            {
                Assert.InRange(MM2SolarWind.LevelForTurn(seed, 1), -1, 1);
                Assert.InRange(MM2SolarWind.LevelForTurn(seed, 7), -4, 4);
            }
            Assert.Equal("Calm", MM2SolarWind.Describe(0));
            Assert.Equal("Strength 2 of 4, blowing left", MM2SolarWind.Describe(-2));
        }

        [Fact]
        public void JoinCodesCarryACheckCharacter()
        {
            string body = "7K3MQ2XRT";
            string code = body + MM2OnlineCode.Check(body);
            Assert.Equal(code, MM2OnlineCode.Normalize(MM2OnlineCode.Format(code).ToLowerInvariant()));
            // One wrong character is caught.
            Assert.Null(MM2OnlineCode.Normalize("8" + code.Substring(1)));
            // O and I read as 0 and 1.
            Assert.Equal("001000000" + MM2OnlineCode.Check("001000000"), MM2OnlineCode.Normalize("OOI000000" + MM2OnlineCode.Check("001000000")));
            Assert.Null(MM2OnlineCode.Normalize(body));
        }

        [Fact]
        public void BlacksiteGradeKeepsRustAndNeutralisesGreens()
        {
            var s = MM2ArenaSuiteBlacksitePalette.Default;
            // A rust pixel whose red barely leads green keeps its hue; a green-led one of the same chroma goes grey.
            Color rust = MM2ArenaSuiteBlacksitePalette.Grade(new Color(0.36f, 0.3364f, 0.1225f), s);
            Assert.InRange(rust.b, 0.11f, 0.14f);
            Color green = MM2ArenaSuiteBlacksitePalette.Grade(new Color(0.3025f, 0.36f, 0.1225f), s);
            Assert.InRange(green.g - green.b, 0f, 0.05f);
        }

        [Fact]
        public void DragBackFromTheCarrierAimsAndFires()
        {
            var session = new DragAimSession();
            var frame = new DragAimFrame { AnchorAvailable = true, Anchor = new Vector2(500, 500), BodyPixels = 60, Facing = 1,
                StartAngle = 45, StartPower = 50, Window = new Rect(0, 0, 1920, 1080) };
            Assert.Equal(DragAimStep.Began, session.Apply(new DragPointerEvent { Edge = DragPointerEdge.LeftDown, Position = new Vector2(505, 500) }, frame, null));
            Assert.Equal(DragAimStep.Tracked, session.Apply(new DragPointerEvent { Edge = DragPointerEdge.Move, Position = new Vector2(425, 420) }, frame, null));
            Assert.True(session.Gesture.Armed);
            Assert.Equal(45f, session.Gesture.Angle);
            Assert.True(session.Gesture.Power > 20f);
            Assert.Equal(DragAimStep.Fired, session.Apply(new DragPointerEvent { Edge = DragPointerEdge.LeftUp, Position = new Vector2(425, 420) }, frame, null));
        }

        [Fact]
        public void RightClickCancelsAPullAndRestoresTheAim()
        {
            var session = new DragAimSession();
            var frame = new DragAimFrame { AnchorAvailable = true, Anchor = new Vector2(500, 500), BodyPixels = 60, Facing = -1,
                StartAngle = 30, StartPower = 70, Window = new Rect(0, 0, 1920, 1080) };
            Assert.Equal(DragAimStep.Rejected, session.Apply(new DragPointerEvent { Edge = DragPointerEdge.LeftDown, Position = new Vector2(900, 900) }, frame, null));
            session.Apply(new DragPointerEvent { Edge = DragPointerEdge.LeftDown, Position = new Vector2(500, 500) }, frame, null);
            session.Apply(new DragPointerEvent { Edge = DragPointerEdge.Move, Position = new Vector2(600, 450) }, frame, null);
            Assert.Equal(DragAimStep.Cancelled, session.Apply(new DragPointerEvent { Edge = DragPointerEdge.RightDown, Position = new Vector2(600, 450) }, frame, null));
            Assert.Equal(30f, session.Gesture.Angle);
            Assert.Equal(70f, session.Gesture.Power);
            Assert.Equal("right-click", session.Gesture.LastCancel);
        }

        // Built meshes face out (Unity draws the side a triangle's winding normal points to): the menu
        // preview platform's deck, rim top, skirt and inner wall agree with the normals it gives them, and
        // every face of a box from the shot envelope's builder points away from the box's centre, and a
        // layout structure's end caps face out of the world (-x at the left end, +x at the right).
        [Fact]
        public void BuiltMeshesFaceOutward()
        {
            Mesh platform = MM2MenuCarrierPreview.BuildPlatformMesh(MM2MenuCarrierPreview.PlatformRadius, MM2MenuCarrierPreview.PlatformHeight, 24);
            for (int s = 0; s < 2; s++) WindsWithItsNormals(platform, s, "platform submesh " + s);
            var builder = new MM2BoxBuilder(1);
            Vector3 centre = new Vector3(0.2f, 0.1f, -0.3f);
            builder.Box(centre, new Vector3(0.08f, 0.36f, 0.56f), Quaternion.Euler(30f, 0f, 0f), 0);
            Mesh box = builder.ToMesh("box");
            Vector3[] bv = box.vertices;
            int[] bt = box.GetTriangles(0);
            for (int i = 0; i < bt.Length; i += 3)
            {
                Vector3 a = bv[bt[i]], b = bv[bt[i + 1]], c = bv[bt[i + 2]];
                Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - centre) > 0f, "box triangle " + i / 3);
            }
            // Sloped ground: the structure's earth stands at the low end only, so each slope draws one cap.
            foreach (float slope in new[] { 0.01f, -0.01f })
            {
                float[] ground = new float[MM2LayoutStructure.Samples];
                for (int i = 0; i < ground.Length; i++) ground[i] = 4f + slope * i;
                var data = new MM2LayoutStructure.MeshData();
                MM2LayoutStructure.Build(MM2LayoutKind.CentralRidge, ground).BuildMesh((x, z) => 4f, data);
                int caps = 0;
                foreach (var t in data.triangles)
                    for (int i = 0; i < t.Count; i += 3)
                    {
                        Vector3 a = data.vertices[t[i]], b = data.vertices[t[i + 1]], c = data.vertices[t[i + 2]];
                        if (a.x != b.x || a.x != c.x) continue;
                        caps++;
                        Assert.True(Vector3.Cross(b - a, c - a).x * (a.x < 1f ? -1f : 1f) > 0f, "layout cap at x " + a.x);
                    }
                Assert.Equal(2, caps);
            }
        }

        // Each triangle of the submesh winds to the side its first vertex's normal points to.
        internal static void WindsWithItsNormals(Mesh mesh, int submesh, string what)
        {
            Vector3[] v = mesh.vertices, n = mesh.normals;
            int[] t = mesh.GetTriangles(submesh);
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]]) > 0f, what + " triangle " + i / 3);
        }
    }
}
