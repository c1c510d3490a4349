/*
 * Drives the real Stage through the shared game. Each test sets net.Request to a job number, as a
 * button would, runs frames and then inspects private Stage and Ball fields. The constructor waits
 * until no ball is flying or exploding, then requests RESET and waits for IDLE with GameNow, so
 * each test starts on a new field. Wall clears both maps and builds a fixed layout with no wind,
 * so shots land predictably.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Misile.Tests
{
    // Jobs 1-6 through Game1 and its Stage; the buttons only set the request on the Stage's UdpNetwork.
    [Collection("Game")]
    public class GameTests
    {
        const int IDLE = 0, RESET = 1, RADIAN_MOVING = 2, POWER_MOVING = 3, MASTER_FIRE = 4, MASTER_FIRE_END = 6, CANCEL = 10;

        readonly GameFixture fx;
        readonly Stage stage;
        readonly UdpNetwork net;
        readonly Ball[] balls;

        public GameTests(GameFixture fx)
        {
            this.fx = fx;
            stage = Priv.Get<Stage>(fx.Game, "stage");
            net = Priv.Get<UdpNetwork>(stage, "udpNetwork");
            balls = Priv.Get<Ball[]>(stage, "ball");
            // A ball still exploding from the previous test could otherwise change the freshly
            // reset field.
            fx.RunUntil(() => balls.All(b => !Priv.Get<bool>(b, "Flying") && b.ExpCnt == 0));
            net.Request = RESET;
            fx.RunUntil(() => net.Request == IDLE && Priv.Get<bool>(stage, "GameNow"));
        }

        /// <summary>
        /// This returns the stage's own array, so writes through it change the game's map.
        /// </summary>
        byte[,] Mnt { get { return Priv.Get<byte[,]>(stage, "Mnt"); } }

        // A rock wall in columns 39-40 with an indestructible block at (40,21), the own base at column 45
        // and no wind: a shot at angle 0 and power 100 reaches the wall at row 20.
        byte[,] Wall()
        {
            byte[,] mnt = Mnt;
            Array.Clear(mnt);
            Array.Clear(Priv.Get<byte[,]>(stage, "SMnt"));
            for (int j = 0; j < 37; j++) { mnt[39, j] = 1; mnt[40, j] = 1; }
            mnt[40, 21] = 18;
            Priv.Set(stage, "MyBaseX", 45);
            Priv.Set(stage, "MyBaseY", 320);
            // With every wind band at zero, the shot's path depends only on Radian and Power.
            Array.Clear(Priv.Get<int[]>(stage, "CSpeed"));
            return mnt;
        }

        void Shoot(Func<bool> until)
        {
            // Radian and Power are set directly, bypassing the gauges, so the shot's path is
            // known.
            Priv.Set(stage, "Radian", 0);
            Priv.Set(stage, "Power", 100);
            net.Request = MASTER_FIRE;
            fx.RunUntil(until);
        }

        [Fact]
        public void StartShowsMountainBasesTicketsWindsAndTheFirstMessage()
        {
            PresentationParameters pp = fx.Game.GraphicsDevice.PresentationParameters;
            Assert.Equal(new[] { 800, 640 }, new[] { pp.BackBufferWidth, pp.BackBufferHeight });
            Assert.True(fx.Game.IsMouseVisible);

            byte[] cells = Mnt.Cast<byte>().ToArray();
            // A new field holds each of tiles 14, 15, 16, 17 and 4 exactly once, and tile 5 four
            // times.
            foreach (byte tile in new byte[] { 14, 15, 16, 17, 4 })
                Assert.Single(cells, c => c == tile);
            Assert.Equal(4, cells.Count(c => c == 5));
            Assert.True(Priv.Get<int>(stage, "MyBaseX") > Priv.Get<int>(stage, "EnBaseX"));

            int[] wind = Priv.Get<int[]>(stage, "CSpeed");
            string[] wmsg = Priv.Get<string[]>(stage, "WMsg");
            for (int i = 0; i < 3; i++)
                Assert.Equal("Wind:" + wind[i] + "m/s", wmsg[i]);
            string[] messages = new MessageTable().Messages;
            Assert.Equal(messages[0], Priv.Get<string>(stage, "GameMessage"));
            SpriteFont japanese = Priv.Get<SpriteFont>(stage, "Japanese");
            // MeasureString throws on a character the font lacks, so this checks that every
            // message can be drawn.
            foreach (string m in messages)
                Assert.True(japanese.MeasureString(m).X > 0);

            // the clouds drift with the wind of their band
            int[] xwind = Priv.Get<int[]>(stage, "XWind");
            wind[0] = 10; wind[1] = -10; wind[2] = 0;
            // Band 0 has wind 10, band 1 has wind -10 and band 2 has none, so after two frames the
            // first cloud has moved left, the second right and the third not at all.
            xwind[0] = xwind[1] = xwind[2] = -4000;
            fx.Frames(2);
            Assert.True(xwind[0] < -4000 && xwind[1] > -4000 && xwind[2] == -4000);
            // CRect X is XWind divided by 10 as integers, so -4010 would give -401.
            Assert.Equal(xwind[0] / 10, Priv.Get<Rectangle[]>(stage, "CRect")[0].X);
        }

        [Fact]
        public void FireThreeTimesShootsAndTheExplosionRemovesTheBlocksAround()
        {
            byte[,] mnt = Wall();
            net.Request = RADIAN_MOVING;
            fx.Frames(3);
            Assert.True(Priv.Get<int>(stage, "Radian") > 0);
            net.Request = POWER_MOVING;
            fx.Frames(3);
            Assert.True(Priv.Get<int>(stage, "Power") > 0);

            Shoot(() => net.Request == IDLE);
            // The shot explodes at (40,20) with the square pattern: (39,19) is cleared, (39,21)
            // becomes a slope, the indestructible (40,21) stays and (39,22) is outside.
            Assert.Equal(0, mnt[40, 20]);
            Assert.Equal(0, mnt[39, 19]);
            Assert.Equal(2, mnt[39, 21]);
            Assert.Equal(18, mnt[40, 21]);
            Assert.Equal(1, mnt[39, 22]);
        }

        [Fact]
        public void CancelStopsTheGaugesAtZero()
        {
            net.Request = RADIAN_MOVING;
            fx.Frames(3);
            net.Request = POWER_MOVING;
            fx.Frames(3);
            net.Request = CANCEL;
            fx.Frames(1);
            // CANCEL returns to IDLE in one frame and zeroes both gauge values.
            Assert.Equal(IDLE, net.Request);
            Assert.Equal(0, Priv.Get<int>(stage, "RadValue"));
            Assert.Equal(0, Priv.Get<int>(stage, "PowValue"));
        }

        [Fact]
        public void ResetMakesANewMountainAndNewWinds()
        {
            // The copy is taken before Wall, because Wall clears the map in place.
            byte[,] before = (byte[,])Mnt.Clone();
            Wall();
            net.Request = RESET;
            fx.RunUntil(() => net.Request == IDLE && Priv.Get<bool>(stage, "GameNow"));
            Assert.NotEqual(before.Cast<byte>(), Mnt.Cast<byte>());
            Assert.Contains(Mnt.Cast<byte>(), c => c == 16);
            Assert.NotEqual(new int[3], Priv.Get<int[]>(stage, "CSpeed"));
        }

        [Fact]
        public void HittingTheEnemyBaseWinsBlowsTheBaseAwayAndStopsPlay()
        {
            byte[,] mnt = Wall();
            // The ball moves left from the base at column 45, so it meets the 15 at column 41
            // first, which on the shooter's map wins the game.
            mnt[40, 20] = 14;
            mnt[41, 20] = 15;
            Shoot(() => Priv.Get<bool>(stage, "BaseExp") && balls[0].ExpCnt == 0);
            Assert.True(Priv.Get<bool>(stage, "Win"));
            // A base explosion also clears the indestructible block below the hit.
            Assert.Equal(0, mnt[40, 21]);
            fx.Frames(70);
            // After a win, the request stays at MASTER_FIRE_END instead of returning to IDLE.
            Assert.Equal(MASTER_FIRE_END, net.Request);
        }

        [Fact]
        public void TicketsMakeTheNextShotAnABombThenThreeBalls()
        {
            byte[,] mnt = Wall();
            // Column 41 is the first tile the shot meets, so it takes the ticket and removes it
            // from the map.
            mnt[41, 20] = 4;
            Shoot(() => net.Request == IDLE);
            Assert.Equal(0, mnt[41, 20]);
            Assert.True(Priv.Get<bool>(stage, "AbombMode"));
            Assert.Equal(Color.LightSalmon, Priv.Get<Color>(stage, "myBaseColor"));

            mnt = Wall();
            mnt[41, 20] = 5;
            Shoot(() => net.Request == IDLE);
            // (40,13) lies seven rows above the hit, far outside the square of a normal shot.
            Assert.Equal(0, mnt[40, 13]);    // an A-bomb clears a disc of radius 8
            Assert.False(Priv.Get<bool>(stage, "AbombMode"));
            Assert.Equal(Color.LightGreen, Priv.Get<Color>(stage, "myBaseColor"));

            Wall();
            Shoot(() => net.Request == IDLE);
            // The three-ball ticket makes the following shot fire all three balls, spread at
            // angles 0, -5 and 5.
            Assert.Equal(new[] { 0, -5, 5 }, balls.Select(b => Priv.Get<int>(b, "VRadian")));
        }
    }
}
