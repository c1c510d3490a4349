/*
 * Simulates one shell per frame and reports what it hit. Fire sets launch values, then Update runs
 * once per frame: it advances the counters, moves the ball along a ballistic path with wind chosen
 * by height, and rounds its pixel position to a 16‑pixel grid cell. It then checks that cell in a
 * tile map and returns bit flags. The caller can then use BlockRemove to clear tiles around the
 * impact on both the main map and a mirrored shadow map (column 49 − x). Draw reads the same
 * position and counters. A non‑master ball follows a mirrored copy, SBallPnt, and reads the shadow
 * map.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Misile
{
    class Ball
    {
        private const double Gravi = 0.2;  //重力
        /// <summary>
        /// Scales VPower down to pixels per frame in both the horizontal and vertical terms.
        /// </summary>
        private const double PReduce = 0.1;
        //状態定数
        private const int IDLE = 0;
        /// <summary>
        /// The statuses are powers of two, so Update can return several ORed together, e.g.
        /// NORMAL_BOMB | ABOMB_GET = 6.
        /// </summary>
        private const int FLYING = 1;
        private const int NORMAL_BOMB = 2;
        private const int ABOMB_GET = 4;
        private const int THREE_GET = 8;
        private const int BASE_BOMB = 16;
        private const int GAME_WIN = 32;
        private const int OUT_OF_RANGE = 64;

        //爆発中インスタンスカウント
        public int ExpCnt = 0;
        /// <summary>
        /// Star animation counter, like ExpCnt: 0 is idle, and setting it to 1 starts it.
        /// </summary>
        private int StarCnt = 0;

        /// <summary>
        /// Texture keys for the current animation frame, rebuilt by each Update and looked up in
        /// Draw.
        /// </summary>
        private string ExpStr;
        private string StarStr;

        Point ExpPnt = new Point();     //新爆心
        Point SExpPnt = new Point();    //旧爆心

        Point BallPnt = new Point(0, 0);        //爆弾座標
        Point SBallPnt = new Point(0, 0);       //アバタ爆弾座標
        bool Master = true;        //アバタ爆弾なの？マスタなの？

        bool Flying;        //フライング状態かどうか
        byte ExpPow;      //爆薬の威力
        int VPower;       //初速
        int VRadian;      //発射角度
        int BTime;        //爆発までの時間
        /// <summary>
        /// Update indexes this by height band (0, 1, 2), so the array given to Fire needs at least
        /// three entries.
        /// </summary>
        int[] CSpeed;     //風速
        int BaseY;        //初速のYを求めるための定数

        //爆破だけじゃなく爆弾リセットも兼ねてる
        private void ExplosionCounter()
        {
            // A counter only advances once something has set it to 1. ExpCnt runs 1..60 and resets
            // at 61.
            if (ExpCnt > 0)
                ++ExpCnt;
            if (ExpCnt > 60)
                ExpCnt = 0;

            if (StarCnt > 0)
                ++StarCnt;
            if (StarCnt > 120)
                StarCnt = 0;

            ExpStr = "Exp" + ExpCnt.ToString();
            // The star frame changes every second tick: StarCnt 7 gives "Star3".
            StarStr = "Star" + (StarCnt >> 1).ToString();
        }
        //爆発の歴史を消す的な
        public void BlockRemove(ref byte[,] main, ref byte[,] shadow, bool master, bool BaseExp)
        {
            Point tPoint;
            if (master)
                tPoint = ExpPnt;
            else
                tPoint = SExpPnt;
            // Row 37 passes Update's hit test (Y < 38) but lies outside this method's bounds (n <
            // 37), so it is skipped.
            if (tPoint.Y == 37)
                return;

            if (main[tPoint.X, tPoint.Y] < 18)  //18未満は破壊可能マス
            {
                main[tPoint.X, tPoint.Y] = 0;
                // The shadow map mirrors columns, so main column m corresponds to shadow column 49
                // − m.
                shadow[49 - tPoint.X, tPoint.Y] = 0;
            }

            int min;
            int max;

            if (ExpPow == 1)    //3*3 9pix
            {
                min = -1;
                max = 1;
            }
            else
            {   //17*17
                min = -8;
                max = 8;
            }
            for (int i = min; i <= max; i++)
            {
                for (int j = min; j <= max; j++)
                {
                    int m = tPoint.X + i;
                    int n = tPoint.Y + j;
                    // Truncated distance, so the shape is a rounded square. With max 8: (6,6)
                    // gives √72 ≈ 8.48 → 8, kept; (7,6) gives √85 ≈ 9.2 → 9, dropped. With max 1,
                    // all nine cells are kept.
                    int r = (int)(Math.Pow(Math.Pow(i, 2.0) + Math.Pow(j, 2.0), 0.5));
                    if (m >= 0 && m <= 49 && n >= 0 && n < 37 && r <= max)
                    {
                        int w = main[m, n];
                        // A base explosion clears every tile value, and otherwise only values
                        // below 10 are cleared.
                        if ((w < 10 && !BaseExp) || BaseExp)
                        {
                            // A tile of value 1 at the bottom corners becomes 2 or 3 instead of 0.
                            // The two corners are swapped in the shadow map because it is
                            // mirrored.
                            if (w == 1 && i == min && j == max)
                            {
                                main[m, n] = 2;
                                shadow[49 - m, n] = 3;
                            }
                            else if (w == 1 && i == max && j == max)
                            {
                                main[m, n] = 3;
                                shadow[49 - m, n] = 2;
                            }
                            else
                            {
                                main[m, n] = 0;
                                shadow[49 - m, n] = 0;
                            }
                        }
                    }
                }
            }
        }
        //爆弾発射
        public void Fire(int radian, int power, int initx, int sinitx, int inity, byte expow, int[] speed)
        {
            if (sinitx == -1)  //sinitx == -1はマスター。というかオリジナル = true，完全コピー = false
                Master = true;
            else
                Master = false;

            ExpPow = expow;     //爆発時の威力
            VRadian = radian;   //発射角度
            VPower = power;     //初速
            BallPnt.X = initx;
            SBallPnt.X = sinitx;
            BaseY = inity;      //y座標
            // This keeps the caller's array, not a copy.
            CSpeed = speed;     //風

            Flying = true;      //発射していい
            BTime = 0;          //爆弾の移動時間
        }
        public byte Update(GameTime gameTime, ref byte[,] Mnt, ref byte[,] SMnt)
        {
            ExplosionCounter();
            if (Flying)
            {
                //爆弾の高さに応じて風速を選ぶ
                int LowVRate;
                // The band uses the Y from the previous frame. On the first frame after Fire, that
                // is the last Y of the previous shot.
                if (BallPnt.Y < 200)
                    LowVRate = CSpeed[0];
                else if (BallPnt.Y < 400)
                    LowVRate = CSpeed[1];
                else
                    LowVRate = CSpeed[2];

                //次の爆弾の座標を求まる
                if (Master)
                {
                    // The cast truncates the whole step. With power 50, angle 45 and wind 10:
                    // 5·0.707 + 0.5 ≈ 4.04, so X moves left by 4.
                    BallPnt.X -= (int)((VPower * PReduce) * Math.Cos(VRadian * Math.PI / 180) + LowVRate * 0.05);
                    // Computed from BaseY rather than added, so at BTime 0, Y equals BaseY. With
                    // power 50, angle 45 and BTime 10: 35.36 − 10 = 25.36, giving Y = BaseY − 25.
                    BallPnt.Y = BaseY - (int)(BTime * VPower * PReduce * Math.Sin(VRadian * Math.PI / 180) - Gravi * (BTime * BTime) / 2);
                }
                else
                {
                    BallPnt.X += (int)((VPower * PReduce) * Math.Cos(VRadian * Math.PI / 180) - LowVRate * 0.05);
                    BallPnt.Y = BaseY - (int)(BTime * VPower * PReduce * Math.Sin(VRadian * Math.PI / 180) - Gravi * (BTime * BTime) / 2);
                    // The mirrored copy moves the opposite way by the same step and shares Y.
                    SBallPnt.X -= (int)((VPower * PReduce) * Math.Cos(VRadian * Math.PI / 180) - LowVRate * 0.05);
                    SBallPnt.Y = BallPnt.Y;
                }
                BTime++;    //時間++

                //爆弾が場外判定
                if ((Master && (BallPnt.X > 850 || BallPnt.X < -50 || BallPnt.Y > 700)) ||
                    (!Master && (SBallPnt.X > 850 || SBallPnt.X < -50 || SBallPnt.Y > 700)))
                {
                    Flying = false;
                    return OUT_OF_RANGE;
                }

                //爆弾の当たり判定
                ExpPnt.X = (BallPnt.X / 16) + (((BallPnt.X % 16) < 8) ? 0 : 1);
                ExpPnt.Y = (BallPnt.Y / 16) + (((BallPnt.Y % 16) < 8) ? 0 : 1);
                SExpPnt.X = (SBallPnt.X / 16) + (((SBallPnt.X % 16) < 8) ? 0 : 1);
                SExpPnt.Y = (SBallPnt.Y / 16) + (((SBallPnt.Y % 16) < 8) ? 0 : 1);
                if ((Master && (ExpPnt.X >= 0 && ExpPnt.X < 50 && ExpPnt.Y >= 0 && ExpPnt.Y < 38)) || (!Master && (SExpPnt.X >= 0 && SExpPnt.X < 50 && SExpPnt.Y >= 0 && SExpPnt.Y < 38)))
                {
                    byte Map = Master ? Mnt[ExpPnt.X, ExpPnt.Y] : SMnt[SExpPnt.X, SExpPnt.Y];
                    // Pickup tiles 4 and 5 are only consumed and flagged for the master. A
                    // non‑master hit on them returns NORMAL_BOMB only.
                    if ((Map >= 1 && Map < 9) || Map == 18 || Map == 19)
                    {
                        ExpCnt = 1;

                        Flying = false;
                        if (Map == 4 && Master)
                        {
                            Mnt[ExpPnt.X, ExpPnt.Y] = 0;
                            SMnt[49 - ExpPnt.X, ExpPnt.Y] = 0;
                            return NORMAL_BOMB | ABOMB_GET;  //核爆弾券ゲット
                        }
                        if (Map == 5 && Master)
                        {
                            Mnt[ExpPnt.X, ExpPnt.Y] = 0;
                            SMnt[49 - ExpPnt.X, ExpPnt.Y] = 0;
                            return NORMAL_BOMB | THREE_GET;  //3連サインに移行
                        }
                        return (NORMAL_BOMB);
                    }

                    // Hitting 14/15 is a win for the master, and hitting 16/17 is a win for the
                    // non‑master.
                    if (Map == 14 || Map == 15)
                    {
                        ExpCnt = 1;
                        StarCnt = 1;
                        Flying = false;
                        if (Master)
                            return (BASE_BOMB | GAME_WIN);
                        else
                            return (BASE_BOMB);
                    }
                    if (Map == 16 || Map == 17)
                    {
                        ExpCnt = 1;
                        StarCnt = 1;
                        Flying = false;
                        if (Master)
                            return (BASE_BOMB);
                        else
                            return (BASE_BOMB | GAME_WIN);
                    }
                }
                return (FLYING);
            }
            return (IDLE);
        }
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, ImageManager im)
        {
            if (Flying)
            {
                spriteBatch.Draw(im["Ball"], new Rectangle(BallPnt.X, BallPnt.Y, 16, 16), Color.White);
            }
            // Frame 60 exists for one tick but is not drawn.
            if (ExpCnt > 0 && ExpCnt < 60)
            {
                // The size grows with ExpPow. ExpPow 1 gives a 96‑pixel square offset by 48, and
                // ExpPow 2 gives 192 offset by 96, centred on the ball's top‑left corner.
                spriteBatch.Draw(im[ExpStr], new Rectangle(BallPnt.X - (48 * ExpPow), BallPnt.Y - (48 * ExpPow), (6 * ExpPow) << 4, (6 * ExpPow) << 4), Color.White);
            }
            if (StarCnt > 0 && StarCnt < 120)
                spriteBatch.Draw(im[StarStr], new Rectangle(BallPnt.X - 80, BallPnt.Y - 80, 10 << 4, 10 << 4), Color.White);
        }
    }
}
