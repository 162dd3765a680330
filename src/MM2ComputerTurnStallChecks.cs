/*
 * Headless checks that layered carrier bodies move only when told to. It walks one body by zero
 * and by 0.75, drops a pair of bodies onto flat ground and steps the world for ten more seconds
 * while checking their X positions every step, then leaves a single body beside a terrain boundary
 * for ten seconds. The first failed condition throws; if every check passes, Run returns 0.
 */
using System;

namespace Moonmail2
{
    /// <summary>Headless proof that idle carrier bodies never impose motion.</summary>
    public static class MM2ComputerTurnStallChecks
    {
        /// <summary>
        /// A passing check is logged only after it succeeds, so the log never shows PASS for a
        /// failed condition.
        /// </summary>
        static void Require(bool value,string label, Action<string> log)
        {
            if (!value) throw new InvalidOperationException("MM2_STATIONARY_TURN_FAIL " + label);
            if (log!=null) log("PASS "+label);
        }
        public static int Run(Action<string> log)
        {
            var flat=new MM2LayeredTerrain(768,416,.0625f,-8f); flat.Fill(0,-8,48,0);
            var one=new MM2LayeredBody(new MM2LayeredSpawn{UnitId=0,X=12,Y=0});
            float x=one.X;
            Require(MM2Duel.WalkLayeredBody(one,flat,0)==0&&one.Grounded&&one.X==x,"zero movement changes no support state",log);
            Require(Math.Abs(MM2Duel.WalkLayeredBody(one,flat,.75f)-.75f)<.001f&&Math.Abs(one.X-x-.75f)<.001f,"one manual arrow keeps its three-quarter-metre move",log);

            var pair=new[]{
                new MM2LayeredBody(new MM2LayeredSpawn{UnitId=0,X=20,Y=3}),
                new MM2LayeredBody(new MM2LayeredSpawn{UnitId=1,X=21.8f,Y=3})};
            var human=new[]{true,true};
            // A single 1/120 s step first checks that the fall starts by less than 0.01, not by a
            // jump.
            MM2LayeredWorld.Step(flat,pair,human,1f/120f,0);
            Require(!pair[0].Grounded&&pair[0].Y<3&&pair[0].Y>2.99f,"unsupported carrier begins real gravity without teleporting",log);
            // 1200 steps at 1/120 s make the ten seconds named in the message.
            for(int i=0;i<1200;i++) { MM2LayeredWorld.Step(flat,pair,human,1f/120f,0);
                // Per-step checks are unlogged so that the loop adds no log lines; the X positions
                // must stay exactly at their spawn values.
                RequireSilent(pair[0].X==20&&pair[1].X==21.8f,"pair moved without player input");
                RequireSilent(!pair[0].Crushed&&!pair[1].Crushed,"pair collision invalid"); }
            // Exact equality shows that both bodies settle with no residual drift.
            Require(pair[0].Grounded&&pair[1].Grounded&&pair[0].Y==0&&pair[1].Y==0,
                "two adjacent carriers land and remain still for ten seconds",log);

            // The same terrain is cleared and refilled into two regions for the lip test.
            flat.Clear();
            flat.Fill(0,-8,20,0); flat.Fill(21,-8,48,5);
            var edge=new MM2LayeredBody(new MM2LayeredSpawn{UnitId=0,X=20.1f,Y=0});
            // Only the body's own Step runs here, with no world step and no second body.
            for(int i=0;i<1200;i++) edge.Step(flat,1f/120f);
            Require(edge.Grounded&&edge.X==20.1f&&edge.Y==0&&!edge.Crushed,
                "lip contact stays still instead of roll/rebrace looping",log);
            if (log!=null) log("MM2_COMPUTER_TURN_STALL_CHECKS fail=0 (manual movement, straight fall, adjacent pair, stable lip)");
            return 0;
        }
        static void RequireSilent(bool value,string label)
        { if(!value)throw new InvalidOperationException(label); }
    }
}
