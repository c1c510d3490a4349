/*
 * Tests Ball on bare 50 by 38 tile maps. mnt is the shooter's map and smnt is the same field
 * mirrored: column x there is 49 - x, so mnt[10,10] matches smnt[39,10]. Update returns the result
 * flags below, ORed together. FireAtTile fires at angle 0 so the first step lands on tile (10,
 * y/16). ExplodeInRock fills both maps with rock so that this step explodes, leaving the ball
 * ready for BlockRemove.
 */
using Microsoft.Xna.Framework;
using Xunit;

namespace Misile.Tests
{
    // The rules that a shot's flight, its hits and BlockRemove rest on.
    public class BallTests
    {
        /// <summary>
        /// The flags are single bits, so an ABOMB_GET hit comes back as NORMAL_BOMB | ABOMB_GET =
        /// 6.
        /// </summary>
        const int IDLE = 0, FLYING = 1, NORMAL_BOMB = 2, ABOMB_GET = 4, THREE_GET = 8, BASE_BOMB = 16, GAME_WIN = 32, OUT_OF_RANGE = 64;

        byte[,] mnt = new byte[50, 38];
        byte[,] smnt = new byte[50, 38];

        // Fired at angle 0 from (170, y), a shot's first step lands on tile (10, y / 16).
        Ball FireAtTile(bool master, byte expow, int y = 160)
        {
            Ball ball = new Ball();
            // A non-master shot starts mirrored: 630 = 800 - 170, with 170 as the fourth argument
            // instead of -1.
            ball.Fire(0, 100, master ? 170 : 630, master ? -1 : 170, y, expow, new int[3]);
            return ball;
        }

        int Hit(byte tile, bool master)
        {
            // Fresh maps for each hit, so changes such as the ticket cleared from mnt do not carry
            // over into the next Hit.
            mnt = new byte[50, 38];
            smnt = new byte[50, 38];
            if (master) mnt[10, 10] = tile; else smnt[10, 10] = tile;
            // One step is enough, because the ball reaches tile (10,10) on its first move.
            return FireAtTile(master, 1).Update(null, ref mnt, ref smnt);
        }

        [Fact]
        public void FlightTakesTheWindOfItsHeightBandUntilTheBallLeavesTheField()
        {
            // Only the third band has wind. The second step flies in the lowest band.
            int[] wind = { 0, 0, 20 };
            Ball master = new Ball();
            master.Fire(0, 100, 400, -1, 500, 1, wind);
            Ball slave = new Ball();
            slave.Fire(0, 100, 400, 400, 500, 1, wind);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(FLYING, master.Update(null, ref mnt, ref smnt));
                slave.Update(null, ref mnt, ref smnt);
            }
            // the second step flies in the lowest band: 10 px and the wind's 1 px
            Assert.Equal(379, Priv.Get<Point>(master, "BallPnt").X);
            // The master's ball moves left, from 400 to 379 (10 + 10 + 1 of wind). The slave's
            // ball moves right to 419, and its mirrored SBallPnt is 800 - 419 = 381.
            Assert.Equal(419, Priv.Get<Point>(slave, "BallPnt").X);
            Assert.Equal(381, Priv.Get<Point>(slave, "SBallPnt").X);

            int rtn;
            while ((rtn = master.Update(null, ref mnt, ref smnt)) == FLYING) { }
            Assert.Equal(OUT_OF_RANGE, rtn);
            Assert.True(Priv.Get<Point>(master, "BallPnt").Y > 600);    // gravity
            // Once the ball has left the field, the next Update reports IDLE instead of
            // OUT_OF_RANGE again.
            Assert.Equal(IDLE, master.Update(null, ref mnt, ref smnt));
        }

        [Fact]
        public void HitsDependOnTheTileAndOnWhoseShotItIs()
        {
            Assert.Equal(NORMAL_BOMB, Hit(1, true));
            Assert.Equal(NORMAL_BOMB, Hit(18, true));
            // Tile 12 lets the ball fly on. Tile 4 is a ticket only on the shooter's own map,
            // where it is also cleared. Of the base tiles, only 15 on mnt and 16 on smnt also set
            // GAME_WIN.
            Assert.Equal(FLYING, Hit(12, true));
            Assert.Equal(NORMAL_BOMB | ABOMB_GET, Hit(4, true));
            Assert.Equal(0, mnt[10, 10]);
            Assert.Equal(NORMAL_BOMB | THREE_GET, Hit(5, true));
            Assert.Equal(NORMAL_BOMB, Hit(4, false));
            Assert.Equal(BASE_BOMB | GAME_WIN, Hit(15, true));
            Assert.Equal(BASE_BOMB, Hit(17, true));
            Assert.Equal(BASE_BOMB, Hit(14, false));
            Assert.Equal(BASE_BOMB | GAME_WIN, Hit(16, false));
        }

        Ball ExplodeInRock(byte expow, int y = 160)
        {
            for (int i = 0; i < 50; i++)
                for (int j = 0; j < 38; j++)
                    mnt[i, j] = smnt[i, j] = 1;
            // An indestructible tile sits right above the hit, so each BlockRemove call can check
            // whether it is spared.
            mnt[10, 9] = 18;
            Ball ball = FireAtTile(true, expow, y);
            Assert.Equal(NORMAL_BOMB, ball.Update(null, ref mnt, ref smnt));
            return ball;
        }

        [Fact]
        public void BlockRemoveClearsASquareOrADiscAndSparesIndestructibleBlocks()
        {
            // expow 1 clears the 3 by 3 square around (10,10) on both maps, keeps tile 18 and
            // turns the lower corners into slope tiles 2 and 3.
            ExplodeInRock(1).BlockRemove(ref mnt, ref smnt, true, false);
            Assert.Equal(0, mnt[10, 10]);
            Assert.Equal(0, smnt[39, 10]);
            Assert.Equal(0, mnt[11, 9]);
            Assert.Equal(18, mnt[10, 9]);
            Assert.Equal(2, mnt[9, 11]);     // the lower corners become slopes
            Assert.Equal(3, smnt[40, 11]);
            Assert.Equal(3, mnt[11, 11]);
            Assert.Equal(1, mnt[12, 10]);

            ExplodeInRock(1).BlockRemove(ref mnt, ref smnt, true, true);
            Assert.Equal(0, mnt[10, 9]);     // a base explosion spares nothing

            // expow 4 clears a disc: (18,10), eight columns out, and (16,16) go, while (17,17) and
            // (10,19) stay.
            ExplodeInRock(4).BlockRemove(ref mnt, ref smnt, true, false);
            Assert.Equal(0, mnt[18, 10]);
            Assert.Equal(0, mnt[16, 16]);
            Assert.Equal(1, mnt[17, 17]);
            Assert.Equal(1, mnt[10, 19]);

            ExplodeInRock(4, 37 * 16).BlockRemove(ref mnt, ref smnt, true, false);
            Assert.Equal(1, mnt[10, 37]);    // the bottom row is never removed
            Assert.Equal(1, mnt[10, 36]);
        }
    }
}
