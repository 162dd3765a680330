using UnityEngine;

namespace Moonmail2 {
    // The pure result/rematch model. One place decides which scoreboard a
    // finished match shows, and whether each side's victor pose is earned.
    //
    //   finished      this frame reported a winner or a draw
    //   winner        0 = side 0, 1 = side 1, anything else = draw/none
    //   solo          the single-player build (no named player to personalize)
    //   online        a real-time network match
    //   networkLocal  the controller's concrete local slot (0, 1 or invalid)
    //   matchId       the network match id, 0 until assigned
    public struct MM2MatchResult {
        public MM2ResultKind Kind;
        public int WinningSide;    // 0/1, <0 for a draw
        public int LocalSide;      // concrete local slot, <0 when not a player
        public int MatchId;        // online network match identity, 0 offline
        public bool Online;
        public bool Solo;
        public MM2RematchMode Rematch;
        public string Headline;
        public string Detail;

        // The two choices after a finished match.
        public const string RematchLabel = "Rematch";
        public const string MenuLabel = "Main Menu";

        /// <summary>
        /// Only Win and PlayerWins celebrate; Lose, Draw and None never do.
        /// </summary>
        public bool Celebrates { get { return Kind == MM2ResultKind.Win || Kind == MM2ResultKind.PlayerWins; } }

        public static MM2MatchResult Compute (bool finished, int winner, bool solo, bool online, int networkLocalSide, int matchId = 0) {
            MM2MatchResult r;
            r.Kind = MM2ResultKind.None;
            r.WinningSide = -1;
            r.LocalSide = -1;
            r.MatchId = matchId;
            r.Online = online;
            // Solo is forced off online, so an online match can never reach the single-player
            // branch below.
            r.Solo = solo && !online;
            r.Rematch = MM2RematchMode.None;
            r.Headline = "";
            r.Detail = "";
            // An unfinished frame keeps MatchId and Online but has Kind None, WinningSide -1,
            // empty texts and no rematch mode.
            if (!finished) return r;
            // Any winner other than 0 or 1 (for example -1 or 2) is treated as a draw.
            r.WinningSide = (winner == 0 || winner == 1) ? winner : -1;
            r.Rematch = online ? MM2RematchMode.NewOnlineRoom : MM2RematchMode.SameArena;
            // The offline label is empty, which is why the offline draw line below is built
            // without the trailing space.
            string rematchHint = online ? "Any player can start a rematch." : "";
            if (r.WinningSide < 0) {
                r.Kind = MM2ResultKind.Draw;
                r.Headline = "DRAW";
                r.Detail = online ? "Both crews went down together. " + rematchHint
                    : "Both crews went down together.";
                // Online draws keep the network slot as given, even an invalid one. Solo is side
                // 0, and a one-machine duel has no local side (-1).
                r.LocalSide = online ? networkLocalSide : (r.Solo ? 0 : -1);
                return r;
            }
            // An online match whose local slot is neither 0 nor 1 skips this branch and the solo
            // one. It falls through to the neutral PLAYER N WINS form, with the rematch label
            // appended.
            if (online && (networkLocalSide == 0 || networkLocalSide == 1)) {
                r.LocalSide = networkLocalSide;
                bool mine = winner == networkLocalSide;
                r.Kind = mine ? MM2ResultKind.Win : MM2ResultKind.Lose;
                r.Headline = mine ? "YOU WIN!" : "YOU LOSE";
                r.Detail = (mine ? "Your crew delivered the route. " : "Your opponent took the route. ") + rematchHint;
                return r;
            }
            if (r.Solo) {
                r.LocalSide = 0;
                bool mine = winner == 0;
                r.Kind = mine ? MM2ResultKind.Win : MM2ResultKind.Lose;
                r.Headline = mine ? "YOU WIN!" : "YOU LOSE";
                r.Detail = mine ? "Your crew delivered the route." : "The computer took the route.";
                return r;
            }
            // One-machine duel: no player is singled out.
            r.Kind = MM2ResultKind.PlayerWins;
            r.Headline = "PLAYER " + (winner + 1) + " WINS!";
            // winner + 1 names the winner and 2 - winner the loser. Winner 0 gives "PLAYER 1
            // WINS!" and "Well played, Player 2."
            r.Detail = "Well played, Player " + (2 - winner) + "." + (online ? " " + rematchHint : "");
            return r;
        }

        // The victor pose is earned only where that side has won AND is still
        // standing. A draw crowns nobody.
        public static bool CarrierCelebrates (bool finished, int winner, int side, bool living, float health) {
            // Health must be strictly positive: a side flagged living at zero health does not
            // celebrate.
            return finished && (winner == 0 || winner == 1) && side == winner && living && health > 0f;
        }
    }

    // Guards the scoreboard's buttons: a press counts only after a short arm
    // delay, and only once any pointer held while it appeared was released.
    public struct MM2ResultInputGate {
        public const float ArmDelay = 0.35f;
        public float ShownAt;
        public bool SawRelease;
        public bool Shown;

        public void Show (float now, bool pointerDown) {
            Shown = true;
            ShownAt = now;
            // A pointer held down as the board appears leaves SawRelease false, so the press that
            // ended the match cannot click a button.
            SawRelease = !pointerDown;
        }

        public void Observe (bool pointerDown) {
            // Observing before Show does nothing, so a release seen while hidden does not count.
            if (Shown && !pointerDown) SawRelease = true;
        }

        public bool Armed (float now) {
            // Shown at 10.0 s with the pointer released, a press counts from 10.35 s.
            return Shown && SawRelease && now - ShownAt >= ArmDelay;
        }

        public void Reset () {
            Shown = SawRelease = false;
            ShownAt = 0f;
        }
    }

    // The pure scoreboard layout model. Headline, detail and the two buttons
    // move as one block, centered with explicit type sizes, and the avoiding
    // overload picks the variant and vertical shift that keep the pieces clear
    // of the protected rooms.
    public struct MM2ResultLayout {
        public Rect Headline;   // band for the big win/lose line
        public Rect Detail;     // band for the reason line
        public Rect Rematch;    // left button
        public Rect Menu;       // right button
        public Rect Block;      // everything the scoreboard may vertically touch
        public int HeadlineSize;
        public int DetailSize;
        public int ButtonSize;
        public int HeadlineLines;
        public bool ShowDetail;
        public string HeadlineText; // newline-balanced when split into two lines

        // Average advance per em of the headline's capitals, used when no
        // measured width is passed.
        public const float CapsAdvance = 0.64f;
        public const float HeadlineWidthShare = 0.86f;
        /// <summary>
        /// Each later variant index adds 400 to the score, so it wins only by cutting weighted
        /// overlap by more than 400 per step. A blocked button row adds 1e7, which outweighs any
        /// variant order.
        /// </summary>
        public const float VariantCost = 400f;

        // Layout variants, listed in decreasing preference.
        static readonly Vector4[] Variants = {       // x headline scale, y compact, z one line, w no detail
            new Vector4(1.00f, 0f, 0f, 0f),
            new Vector4(1.00f, 1f, 0f, 0f), new Vector4(1.00f, 1f, 0f, 1f),
            new Vector4(0.92f, 1f, 0f, 1f), new Vector4(0.84f, 1f, 0f, 1f), new Vector4(0.76f, 1f, 0f, 1f),
            new Vector4(1.00f, 1f, 1f, 1f), new Vector4(0.90f, 1f, 1f, 1f), new Vector4(0.84f, 1f, 0f, 0f), new Vector4(0.76f, 1f, 0f, 0f)
        };

        public static MM2ResultLayout Compute (Rect world, string headline, float measure100 = -1f) {
            return Base(world, headline, measure100, 1f, false);
        }

        // Layout selection over the protected rooms (indices below `count`).
        // Each variant is tried at its own position and pushed down in 1%
        // steps; the lowest overlap score wins, with earlier variants and
        // smaller shifts preferred.
        public static MM2ResultLayout Compute (Rect world, string headline, float measure100, Rect[] avoid, float[] weight, int avoidCount, float headlineWidth, bool detailRequired = false) {
            if (avoid == null || avoidCount <= 0) return Base(world, headline, measure100, 1f, false);
            float clearance = Clearance(world);
            // bestScore starts at MaxValue, so the first scored candidate replaces this base
            // layout. It is returned only if every candidate is skipped.
            MM2ResultLayout best = Base(world, headline, measure100, 1f, false);
            float bestScore = float.MaxValue;
            for (int v = 0; v < Variants.Length; v++) {
                Vector4 variant = Variants[v];
                // A required detail line rules out the no-detail variants.
                if (variant.w > 0f && detailRequired) continue;
                MM2ResultLayout sized = Base(world, headline, measure100, variant.x, variant.y > 0f, variant.z > 0f, variant.w > 0f);
                // A measured headline width is scaled with the variant; 0 makes Score fall back to
                // 80% of the band.
                float lineWidth = headlineWidth > 0f ? headlineWidth * variant.x : 0f;
                // neededDy is the shift that puts the block's top 4 units inside the world. It is
                // negative when the block sits lower, so k = 0 can move it up.
                float neededDy = world.yMin + 4f - sized.Block.yMin;
                float range = world.height * 0.1f;
                // With height 600 the range is 60 and a step is 6. For neededDy = -100, maxPush is
                // ceil(160 / 6) = 27, and the last shift is capped at 60.
                int maxPush = Mathf.CeilToInt((range - neededDy) / (world.height * 0.01f));
                for (int k = -1; k <= maxPush; k++) {
                    float dy = k < 0 ? 0f : Mathf.Min(range, neededDy + k * world.height * 0.01f);
                    MM2ResultLayout l;
                    l = Shift(sized, dy, world, out float applied);
                    // Dropping clamped shifts keeps the |dy| tie-break equal to the shift actually
                    // applied.
                    if (Mathf.Abs(applied - dy) > 0.5f) continue; // the shift was clamped at this size
                    bool buttonsClear = ButtonsClear(l, avoid, weight, avoidCount, clearance);
                    float score = Score(l, avoid, weight, avoidCount, lineWidth, world)
                        + (buttonsClear ? 0f : 1e7f) + v * VariantCost + Mathf.Abs(dy) * 0.01f;
                    // A strict comparison keeps the earlier variant or smaller shift on equal
                    // scores.
                    if (score < bestScore) { bestScore = score; best = l; }
                }
            }
            return best;
        }

        // Protected-room clearance: finite, scaled by the world height.
        public static float Clearance (Rect world) { return Mathf.Max(10f, world.height * 0.015f); }

        // The room a celebrating body may take: the body, widened toward its
        // rendered pose within bounds, plus a margin on each side.
        public static Rect CelebrationRoom (Rect body, Rect rendered, bool hasRendered) {
            Rect room = body;
            if (hasRendered && rendered.width > 0f && rendered.height > 0f) {
                // The rendered pose may widen the room by at most 1.6 body heights upward, 0.6
                // body widths sideways and 0.25 body heights downward.
                float floor = body.yMax - body.height * 1.6f;
                float widen = body.width * 0.6f;
                room = Rect.MinMaxRect(Mathf.Max(Mathf.Min(room.xMin, rendered.xMin), body.xMin - widen),
                    Mathf.Max(Mathf.Min(room.yMin, rendered.yMin), floor),
                    Mathf.Min(Mathf.Max(room.xMax, rendered.xMax), body.xMax + widen),
                    Mathf.Min(Mathf.Max(room.yMax, rendered.yMax), body.yMax + body.height * 0.25f));
            }
            float h = room.height; float w = room.width;
            // Margins: 18% of the width on each side, 40% of the height toward yMin, 4% toward
            // yMax. A 100x200 room gains 18, 80 and 8.
            return Rect.MinMaxRect(room.xMin - w * 0.18f, room.yMin - h * 0.4f,
                room.xMax + w * 0.18f, room.yMax + h * 0.04f);
        }

        // Both buttons clear every protected room by the button clearance,
        // with one small margin below the pair.
        public static bool ButtonsClear (MM2ResultLayout l, Rect[] rooms, float[] weight, int count, float clearance) {
            // The extra 6 units match the margin below the buttons that Block and Shift also
            // reserve.
            Rect clearRematch = new Rect(l.Rematch.x - clearance, l.Rematch.y - clearance, l.Rematch.width + 2f * clearance, l.Rematch.height + 6f + 2f * clearance);
            Rect clearMenu = new Rect(l.Menu.x - clearance, l.Menu.y - clearance, l.Menu.width + 2f * clearance, l.Menu.height + 6f + 2f * clearance);
            for (int i = 0; i < count && i < rooms.Length; i++) {
                // Rooms weighted under 0.5 do not block here but still add to Score in proportion
                // to their weight. With a null weight array every room blocks.
                if (weight != null && i < weight.Length && weight[i] < 0.5f) continue; // low-weight rooms are not protected
                if (Overlap(clearRematch, rooms[i]) > 0f || Overlap(clearMenu, rooms[i]) > 0f) return false;
            }
            return true;
        }

        static MM2ResultLayout Shift (MM2ResultLayout l, float dy, Rect world, out float applied) {
            // The shifted block is clamped to stay 4 units inside the world at
            // the top and bottom.
            float top = l.Block.yMin + dy;
            float bottom = l.Menu.yMax + 6f + dy;
            if (top < world.yMin + 4f) dy += world.yMin + 4f - top;
            // The bottom clamp runs last, so a block taller than the world minus its margins keeps
            // its bottom inside and may cross the top.
            if (bottom > world.yMax - 4f) dy -= bottom - (world.yMax - 4f);
            applied = dy;
            l.Headline.y += dy; l.Detail.y += dy; l.Rematch.y += dy; l.Menu.y += dy; l.Block.y += dy;
            return l;
        }

        // Weighted overlap of the visible words and the buttons with the
        // protected rooms; button overlap counts three times.
        public static float Score (MM2ResultLayout l, Rect[] avoid, float[] weight, int count, float headlineWidth, Rect world) {
            float hw = headlineWidth > 0f ? headlineWidth : l.Headline.width * 0.8f;
            // The glyph box is taken as the middle 80% of the band's height, starting 12% down.
            Rect headlineGlyphs = new Rect(l.Headline.center.x - hw * 0.5f, l.Headline.y + l.Headline.height * 0.12f,
                hw, l.Headline.height * 0.8f);
            // The detail text is assumed to fill the central 60% of its band.
            Rect detailGlyphs = new Rect(l.Detail.center.x - l.Detail.width * 0.3f, l.Detail.y, l.Detail.width * 0.6f, l.Detail.height);
            Rect rematchClear = new Rect(l.Rematch.x, l.Rematch.y, l.Rematch.width, l.Rematch.height + 6f);
            Rect menuClear = new Rect(l.Menu.x, l.Menu.y, l.Menu.width, l.Menu.height + 6f);
            float score = 0f;
            for (int i = 0; i < count && i < avoid.Length; i++) {
                float w = weight != null && i < weight.Length ? weight[i] : 1f;
                score += w * (Overlap(headlineGlyphs, avoid[i]) + Overlap(detailGlyphs, avoid[i])
                    + 3f * (Overlap(rematchClear, avoid[i]) + Overlap(menuClear, avoid[i])));
            }
            return score;
        }

        static float Overlap (Rect a, Rect b) {
            float ix = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float iy = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            // Rects that only touch at an edge overlap by zero.
            return ix > 0f && iy > 0f ? ix * iy : 0f;
        }

        static MM2ResultLayout Base (Rect world, string headline, float measure100, float headScale, bool compact, bool oneLine = false, bool noDetail = false) {
            MM2ResultLayout l;
            float sw = world.width, sh = world.height;
            // measure100 is the headline's advance width at a 100-pt size; the
            // fallback estimates it from the string with CapsAdvance.
            float advance = measure100 > 0f ? measure100
                : (string.IsNullOrEmpty(headline) ? 1 : headline.Length) * CapsAdvance * 100f;
            // Headline size: capped by the viewport height share, by the
            // measured width share and by a practical maximum.
            float viaHeight = sh * 0.27f;
            // Width 1000 and height 600 give 860 / 512 * 100 ≈ 168 by width and 162 by height, so
            // the size is 162.
            float viaWidth = sw * HeadlineWidthShare / advance * 100f;
            float headSize = Mathf.Min(viaHeight, viaWidth, 300f);
            l.HeadlineText = headline ?? "";
            l.HeadlineLines = 1;
            // A cramped one-line headline splits at its middle space when the
            // two-line form renders at least 1.05x larger.
            int split = BalancedSpace(l.HeadlineText);
            // The split is tried only when the one-line size is under 20% of the height and the
            // variant allows two lines. Two lines are capped at 19% of the height and 260.
            if (split > 0 && headSize < sh * 0.2f && !oneLine) {
                string upper = l.HeadlineText.Substring(0, split);
                string lower = l.HeadlineText.Substring(split + 1);
                // The measured width is spread evenly over all characters, including the space
                // that the split removes.
                float advancePerLetter = advance / Mathf.Max(1, l.HeadlineText.Length);
                float twoSize = Mathf.Min(sh * 0.19f,
                    sw * HeadlineWidthShare / (advancePerLetter * Mathf.Max(upper.Length, lower.Length)) * 100f, 260f);
                if (twoSize > headSize * 1.05f) {
                    headSize = twoSize;
                    l.HeadlineText = upper + "\n" + lower;
                    l.HeadlineLines = 2;
                }
            }
            // The floor of 40 applies after the variant scale, so no scale shrinks the headline
            // below 40.
            l.HeadlineSize = Mathf.Max(40, Mathf.FloorToInt(headSize * headScale));
            l.DetailSize = Mathf.RoundToInt(Mathf.Clamp(sh * 0.052f, 18f, 40f));
            float buttonH = Mathf.Clamp(sh * 0.135f, 52f, 104f);
            l.ButtonSize = Mathf.RoundToInt(Mathf.Clamp(buttonH * 0.42f, 22f, 42f));
            float buttonW = Mathf.Min(sw * 0.32f, 430f);
            float gap = Mathf.Clamp(sw * 0.03f, 16f, 40f);
            float head = l.HeadlineSize * (l.HeadlineLines == 1 ? 1.08f : 2.02f);
            float detailH = noDetail ? 0f : l.DetailSize * 1.5f;
            float detailGap = noDetail ? 0f : sh * 0.01f;
            float between = sh * (compact ? 0.03f : 0.06f);
            l.ShowDetail = !noDetail;
            float block = head + detailGap + detailH + between + buttonH + 6f;
            // The block is centered, raised by 2% of the height, and kept 8 units inside the top.
            // That is stricter than the 4 units Shift allows.
            float by = world.center.y - block * 0.5f - sh * 0.02f;
            by = Mathf.Max(world.yMin + 8f, by);
            l.Headline = new Rect(world.xMin, by, sw, head);
            l.Detail = new Rect(world.xMin + sw * 0.1f, l.Headline.yMax + detailGap, sw * 0.8f, detailH);
            float row = l.Detail.yMax + between;
            float leftX = world.center.x - buttonW - gap * 0.5f;
            l.Rematch = new Rect(leftX, row, buttonW, buttonH);
            l.Menu = new Rect(world.center.x + gap * 0.5f, row, buttonW, buttonH);
            // Block always spans at least 7%-93% of the width, even when the buttons are narrower.
            l.Block = Rect.MinMaxRect(Mathf.Min(l.Rematch.xMin, world.xMin + sw * 0.07f), l.Headline.yMin,
                Mathf.Max(l.Menu.xMax, world.xMax - sw * 0.07f), l.Menu.yMax + 6f);
            return l;
        }

        // The interior space nearest the middle of the headline; -1 when there
        // is no interior space to break at.
        static int BalancedSpace (string text) {
            int split = -1;
            float middle = text.Length * 0.5f;
            float bestDistance = float.MaxValue;
            // Skipping the first and last characters means a split never leaves an empty line.
            for (int i = 1; i < text.Length - 1; i++) {
                if (text[i] != ' ') continue;
                // On equal distance the earlier space is kept.
                if (Mathf.Abs(i - middle) >= bestDistance) continue;
                split = i; bestDistance = Mathf.Abs(i - middle);
            }
            return split;
        }
    }
}
