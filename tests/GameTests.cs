/*
 * Runs the real game under xUnit and checks what each Update leaves behind. Played subclasses Game
 * and calls a replaceable callback after every Update. Most tests step it one frame at a time with
 * RunOneFrame and read or set its fields in between, such as santa, beer, drunk, dead, the songs
 * and the colours. The walking test runs the real loop while xdotool presses keys in the focused
 * window. The Escape test starts the built game as its own process instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Dronken_Kerstman.Tests
{
    /// <summary>
    /// The game as Program starts it, with a look after each Update. LoadContent's can is kept in
    /// canAtStart and moved to the roof's corner, so that no test drinks it by chance.
    /// </summary>
    class Played : Game
    {
        public Vector2 canAtStart;
        /// <summary>
        /// Starts as a no-op so that Update can call it before a test sets its own callback.
        /// </summary>
        public Action<Played> updated = g => { };
        public int updates;

        protected override void LoadContent()
        {
            base.LoadContent();
            canAtStart = beer.pos;
            beer.pos = new Vector2(boardX, boardY);
        }

        protected override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            // The count goes up before the callback runs, so the first callback sees 1; the
            // walking test's schedule depends on this.
            updates++;
            updated(this);
        }

        // MonoGame's streaming thread can start a disposed song's OpenAL source again, and the
        // next Game's songs get that source: stopping the music first keeps it stopped.
        protected override void Dispose(bool disposing)
        {
            MediaPlayer.Stop();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// xUnit runs tests that share a collection one after another, which keeps MediaPlayer's static
    /// queue and the keyboard from being shared by two games at once.
    /// </summary>
    [Collection("Game")]
    public class GameTests
    {
        const int Frame = 24, Height = 72; // santa.png: three frames of 24 by 72

        [Fact]
        public void StartShowsTheRoofACanAndPlaysTheFirstSong()
        {
            using (Played g = new Played())
            {
                g.RunOneFrame();
                // The roof covers 80 to 560 on both axes, and AssertOnRoof relies on those bounds.
                Assert.Equal(new Rectangle(80, 80, 480, 480), new Rectangle((int)g.roof.pos.X, (int)g.roof.pos.Y, g.roof.tex.Width, g.roof.tex.Height));
                AssertOnRoof(g.canAtStart, g.beer.tex.Width, g.beer.tex.Height);
                Assert.Equal(0, g.drunk);
                Assert.False(g.dead);
                Assert.Same(g.s1, MediaPlayer.Queue.ActiveSong);
                Assert.True(MediaPlayer.IsRepeating);
            }
        }

        [Fact]
        public void ArrowKeysWalkSantaTwoPixelsAnUpdateAndAnimateHim()
        {
            var seen = new List<(Vector2 pos, int frame)>();
            using (Played g = new Played())
            {
                // Keys are pressed and released by Update count, so the test depends on the fixed
                // time step rather than on wall time. The Right key is held throughout, and from
                // Update 45 to 75 all four arrows are down, for which the test expects a step of
                // (-2,-2).
                g.updated = p =>
                {
                    seen.Add((p.santa.pos, p.santa.frame));
                    if (p.updates == 2) // the first Update comes before Run shows the window
                        Xdotool("search --sync --onlyvisible --pid " + Environment.ProcessId + " . windowfocus --sync keydown Right");
                    if (p.updates == 45)
                        Xdotool("keydown Down keydown Up keydown Left");
                    if (p.updates == 75)
                        Xdotool("keyup Down keyup Up keyup Left keyup Right");
                    if (p.updates == 90)
                        p.Exit();
                };
                g.Run();
            }
            // Each look is paired with the one before it, since seen[i] is the predecessor of
            // element i of the skipped list; positions (100,284) then (102,284) give a delta of
            // (2,0).
            var steps = seen.Skip(1).Select((s, i) => (delta: s.pos - seen[i].pos, s.frame)).ToList();
            Assert.All(steps, s => Assert.Contains(s.delta, new[] { Vector2.Zero, new Vector2(2, 0), new Vector2(-2, -2) }));
            Assert.True(steps.Count(s => s.delta.X > 0) > 10 && steps.Count(s => s.delta.X < 0) > 10);
            // When he stands still, frame 0 is shown.
            Assert.All(steps.Where(s => s.delta == Vector2.Zero), s => Assert.Equal(0, s.frame));
            // All keys are up from Update 75 until Exit at 90, so the final step is no move.
            Assert.Equal(Vector2.Zero, steps.Last().delta);
            // Updates are 16 ms apart: while he walks, frames 1 and 2 take turns every 13 Updates.
            var frames = steps.Where(s => s.delta != Vector2.Zero).Select(s => s.frame).ToList();
            // The indices where the shown frame differs from the one before it.
            var turns = Enumerable.Range(1, frames.Count - 1).Where(i => frames[i] != frames[i - 1]).ToList();
            Assert.True(turns.Count >= 4);
            // Only gaps from the second turn on are checked. For turns at 3, 12, 25 and 38, the
            // gaps 25-12 and 38-25 must be 13, while 12-3 is not checked.
            Assert.All(turns.Skip(2).Zip(turns.Skip(1)), t => Assert.Equal(13, t.First - t.Second));
        }

        [Fact]
        public void TouchingTheCanDrinksItAndMovesItOnTheRoof()
        {
            using (Played g = new Played())
            {
                g.IsFixedTimeStep = false; // one Update a frame: no second can by chance
                g.RunOneFrame();
                // This offset puts the can inside Santa's 24 by 72 frame.
                Vector2 onSanta = g.santa.pos + new Vector2(4, 20);
                g.beer.pos = onSanta;
                g.RunOneFrame();
                Assert.Equal(1, g.drunk);
                Assert.NotEqual(onSanta, g.beer.pos);
                AssertOnRoof(g.beer.pos, g.beer.tex.Width, g.beer.tex.Height);
            }
        }

        [Fact]
        public void SantaWobblesOnlyOnceHeHasDrunkAndByLessThanHisCans()
        {
            var steps = new List<Vector2>();
            using (Played g = new Played())
            {
                g.RunOneFrame();
                Vector2 last = g.santa.pos;
                // Records each Update's move, measured from where he stood after the previous one.
                g.updated = p => { steps.Add(p.santa.pos - last); last = p.santa.pos; };
                for (int i = 0; i < 20; i++)
                    g.RunOneFrame();
                // With no keys held and nothing drunk, he stays put for all 20 frames.
                Assert.All(steps, d => Assert.Equal(Vector2.Zero, d));
                // Setting the count directly skips the need to drink five cans.
                g.drunk = 5;
                for (int i = 0; i < 40; i++)
                    g.RunOneFrame();
            }
            Assert.Contains(steps, d => d.X != 0);
            Assert.Contains(steps, d => d.Y != 0);
            Assert.All(steps, d => Assert.True(Math.Abs(d.X) <= 4 && Math.Abs(d.Y) <= 4, d.ToString()));
        }

        [Fact]
        public void SantaDiesOnceHisFrameIsWhollyOffTheRoof()
        {
            // For each edge: the frame a pixel past it (dead), and overlapping the roof by a pixel (alive).
            var cases = new[]
            {
                (new Vector2(80 - Frame - 1, 284), true), (new Vector2(80 - Frame + 1, 284), false),
                (new Vector2(561, 284), true), (new Vector2(559, 284), false),
                (new Vector2(284, 80 - Height - 1), true), (new Vector2(284, 80 - Height + 1), false),
                (new Vector2(284, 561), true), (new Vector2(284, 559), false),
            };
            using (Played g = new Played())
            {
                g.RunOneFrame();
                // On the left edge, a frame at x=55 covers 55 to 78, which is wholly off a roof
                // that starts at 80, while one at x=57 reaches pixel 80. A frame at 561 starts
                // past the roof's last pixel, 559.
                foreach (var (pos, dead) in cases)
                {
                    // Cleared before each case so that an earlier death does not carry into this
                    // one.
                    g.dead = false;
                    g.santa.pos = pos;
                    g.RunOneFrame();
                    Assert.True(dead == g.dead, pos + (dead ? " should be dead" : " should be alive"));
                }
            }
        }

        [Fact]
        public void MoreThanFiveCansFadeToTheSecondSongAndFlashTheColours()
        {
            var colours = new List<(Color back, Color trippy)>();
            var jumps = new List<Vector2>();
            using (Played g = new Played())
            {
                g.RunOneFrame();
                // Six is the first count above five.
                g.drunk = 6;
                g.RunOneFrame();
                // The fade song plays once, without repeating, before the second song takes over.
                Assert.Same(g.fade, MediaPlayer.Queue.ActiveSong);
                Assert.False(MediaPlayer.IsRepeating);
                Stopwatch fading = Stopwatch.StartNew();
                // Real time has to pass for the fade song to end. The wait is capped at 10
                // seconds, and trippy must stay white throughout the fade.
                while (MediaPlayer.Queue.ActiveSong != g.s2 && fading.ElapsedMilliseconds < 10000)
                {
                    Assert.Equal(Color.White, g.trippy);
                    Thread.Sleep(50);
                    g.RunOneFrame();
                }
                Assert.Same(g.s2, MediaPlayer.Queue.ActiveSong);
                Assert.True(MediaPlayer.IsRepeating);
                g.updated = p => colours.Add((p.back, p.trippy));
                for (int i = 0; i < 5; i++)
                    g.RunOneFrame();
                g.dead = true;
                g.updated = p => jumps.Add(p.santa.pos);
                for (int i = 0; i < 5; i++)
                    g.RunOneFrame();
            }
            // Each Update's background equals the previous Update's trippy colour, and trippy
            // changes on every Update.
            Assert.All(colours.Skip(1).Zip(colours), c => Assert.Equal(c.Second.trippy, c.First.back));
            Assert.All(colours.Skip(1).Zip(colours), c => Assert.NotEqual(c.Second.trippy, c.First.trippy));
            // Once he is dead and drunk, Santa lands somewhere new on each Update but always with
            // his whole frame on the roof.
            Assert.All(jumps.Skip(1).Zip(jumps), j => Assert.NotEqual(j.Second, j.First));
            Assert.All(jumps, j => AssertOnRoof(j, Frame, Height));
        }

        [Fact]
        public void EscapeEndsTheGameWithExitCodeZero()
        {
            var start = new ProcessStartInfo(AppContext.BaseDirectory + "DronkenKerstman");
            // Selects OpenAL Soft's null output driver, so the separate process needs no sound
            // device.
            start.Environment["ALSOFT_DRIVERS"] = "null";
            using (Process game = Process.Start(start))
            {
                // Escape is held until the game ends, so that an Update sees it down.
                Xdotool("search --sync --onlyvisible --pid " + game.Id + " . windowfocus --sync keydown Escape");
                bool ended = game.WaitForExit(20000);
                Xdotool("keyup Escape");
                // Killing the game keeps a process that never ended from outliving the test.
                if (!ended)
                    game.Kill();
                Assert.True(ended);
                Assert.Equal(0, game.ExitCode);
            }
        }

        /// <summary>
        /// Something w wide must start at least at 80 and no later than 560 minus w for its far
        /// edge to stay on the roof; for example, a 24-wide frame may start no later than 536.
        /// </summary>
        static void AssertOnRoof(Vector2 pos, int width, int height)
        {
            Assert.InRange(pos.X, 80, 560 - width);
            Assert.InRange(pos.Y, 80, 560 - height);
        }

        /// <summary>
        /// Waits up to 20 seconds for xdotool to finish and fails the test otherwise. The --sync
        /// options make xdotool wait until the window is visible and focused before it presses
        /// keys.
        /// </summary>
        static void Xdotool(string args)
        {
            using (Process p = Process.Start("xdotool", args))
            {
                bool ended = p.WaitForExit(20000);
                if (!ended)
                    p.Kill();
                Assert.True(ended, "xdotool " + args);
            }
        }
    }
}
