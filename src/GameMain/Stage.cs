/*
 * Runs one screen of a two-player artillery game: a 50×38 tile terrain, three wind bands, an
 * aiming gauge and up to three balls, played alone or against a peer over UDP. Control flows
 * through one integer request held in udpNetwork.Request. UpdatePre acts on it while GameNow is
 * false, covering terrain generation and the connection handshake. Update acts on it while GameNow
 * is true, covering aiming, firing, turn changes and wind sync. Mnt is the local terrain and SMnt
 * its left–right mirror; balls collide against both, and BlockRemove picks which one comes first
 * by who fired. Draw reads the same fields each frame, and the constructor must run first because
 * it loads every texture key Draw looks up.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Misile
{
    class Stage
    {
        //  リクエストの定義
        const int IDLE = 0;         // start ball message getting wait
        /// <summary>
        /// Request codes live in udpNetwork.Request and drive both UpdatePre and Update;
        /// CheckMouse's Cancel test relies on the aiming codes IDLE through POWER_MOVING being
        /// numbered below MASTER_FIRE.
        /// </summary>
        const int RESET = 1;        // reset ball request
        const int RADIAN_MOVING = 2;// radian param changing
        const int POWER_MOVING = 3; // power param changing
        const int MASTER_FIRE = 4;  // fire request
        /// <summary>
        /// Each opponent-shot code is the matching own-shot code plus 50 (4→54, 5→55, 6→56), and
        /// Update advances either BALL_MOVING code to its FIRE_END code by adding 1, so both pairs
        /// must stay one apart.
        /// </summary>
        const int SLAVE_FIRE = 54;
        const int MASTER_BALL_MOVING = 5;
        const int SLAVE_BALL_MOVING = 55;
        const int MASTER_FIRE_END = 6;
        const int SLAVE_FIRE_END = 56;
        const int CANCEL = 10;     // cancel radian & power request
        //  通信リクエストの定義
        const int WIND_1ST = 7;
        const int WIND_2ND = 8;
        const int SEARCHING = 25;
        const int CONNECT_REQ = 26;
        /// <summary>
        /// Codes from START_GAME (30) upward grey out Fire and Cancel in Update, and codes below
        /// GAME_START (50) show the aiming scale in Draw, so the number given to a code decides how
        /// the screen behaves.
        /// </summary>
        const int START_GAME = 30;
        const int CONNECTING_MASTER = 31;
        const int START_MAKE_MOUNTAIN2 = 33;
        const int ACTUAL_WIND_ACK = 35;
        const int CONNECTING_SLAVE = 40;
        const int CONNECT_GET_REQ = 41;
        const int ACTUAL_WIND_1ST = 43;
        const int GAME_START = 50;
        const int WIND_REQ = 57;
        const int DISCONNECTED = 100;
        //  ボールのステートの定義
        const int BALL_IDLE   = 0;
        /// <summary>
        /// Ball results are bit flags: Update ORs the three balls' returns together and tests
        /// single bits, so each value must stay a distinct power of two, with BALL_IDLE as the
        /// empty set.
        /// </summary>
        const int FLYING      = 1;
        const int NORMAL_BOMB = 2;
        const int ABOMB_GET   = 4;
        const int THREE_GET   = 8;
        const int BASE_BOMB   = 16;
        const int GAME_WIN    = 32;
        const int OUT_OF_RANGE= 64;
        // 右Window用定数
        const int RX = 560;   // 360+200;
        const int RY = 25;
        const int PX = 560;   // 360+200;
        const int PY = 45;
        const int WIND_CHANGE = 4;

        bool dbg;       // debug用
        private  int    GameState;      // ゲーム全体の状態

        private  Microsoft.Xna.Framework.Graphics.SpriteFont Arial16;
        private  Microsoft.Xna.Framework.Graphics.SpriteFont ArialBlack16;
        private  Microsoft.Xna.Framework.Graphics.SpriteFont ArialBlack72;
        private  Microsoft.Xna.Framework.Graphics.SpriteFont ArialNallow;
        private  Microsoft.Xna.Framework.Graphics.SpriteFont Japanese;
 
       /// <summary>
       /// MyBaseX and EnBaseX are tile columns (0–49) of each base's left half, while MyBaseY and
       /// EnBaseY are pixel rows; MakeMountain or RcvDataProc sets them.
       /// </summary>
       private  int    MyBaseX;        // 計算された自陣地の座標
        private  int    MyBaseY;
        private  int    EnBaseY;        // 計算された相手陣地の座標
        private  int    EnBaseX;
        private  string GameMessage;    // ゲーム内の状況を通知するメッセージ
        private  Microsoft.Xna.Framework.Color NetBtnCol;  // Networkボタンの色
        private  Microsoft.Xna.Framework.Color RstBtnCol;  // リセットボタンの色
        private  Microsoft.Xna.Framework.Color FireBtnCol; // 発射ボタンの色
        private  Microsoft.Xna.Framework.Color CnclBtnCol; // キャンセルボタンの色
        private  bool   DisConMsg;      // 切断されたというメッセージ

        private  int    Radian;         // 角度
        private  int    Power;          // パワー
        /// <summary>
        /// Zero means the wait is stopped; any positive value is incremented by whichever of
        /// UpdatePre and Update is active, which gives the 120-call connection pause and the
        /// 60-call end-of-shot wait.
        /// </summary>
        private  int    GeneralCnt;     // ウェイトカウンタ
        /// <summary>
        /// Snapshot of udpNetwork.Request taken early in Update, so the branches in that call see
        /// the value from before they change it.
        /// </summary>
        private  int    InReq;          // 指示
        private  int    RadValue;       // 角度バーの値
        private  int    PowValue;       // パワーバーの値
        /// <summary>
        /// Selects which of UpdatePre and Update does work: false while terrain is built or a
        /// connection is set up, true during play.
        /// </summary>
        private  bool   GameNow;        // ゲーム中？
        private  bool   BaseExp;        // 陣地爆発？
        private  bool   Win;            // 勝っていたら
        private  bool   AbombMode;      // 核爆弾モードオンフラグ
        /// <summary>
        /// Ticket picked up during a shot; ChangeTurn copies it into AbombMode or ThreeMode after
        /// the player's own shot ends, so the bonus applies to the next shot, not the current one.
        /// </summary>
        private  bool   AbombModeReady; // 核爆弾引いた
        private  bool   ThreeMode;      // スリーモードオンフラグ
        private  bool   ThreeModeReady; // スリー引いた
        private  bool   EnThreeMode;    // 相手がスリーモードになった
        /// <summary>
        /// Explosion power passed to the balls: 4 in A-bomb mode and 1 otherwise, or the value
        /// received for an opponent shot.
        /// </summary>
        private  byte   ExpPow;         // 連鎖範囲
        private  bool   NetOk;          // ネットワーク接続された？

        private UdpNetwork udpNetwork;  // ネットワーク通信クラス
        private SoundBank soundBank;

        #region ///////////////////// 演算用変数
        //  山データ
        private System.Random rnd =new System.Random();
        /// <summary>
        /// Terrain grid indexed [column, row] in 16-pixel tiles, 800 by 608 pixels. Codes: 0 empty,
        /// 1 rock, 2 and 3 slope pieces, 4 A-bomb ticket, 5 three-ball ticket, 14/15 enemy base
        /// left/right half, 16/17 own base halves, and 0x12/0x13 the three support rows under a
        /// base.
        /// </summary>
        private byte[,] Mnt = new byte[50, 38];     // マップデータ
        /// <summary>
        /// Left–right mirror of Mnt, with column i mapped to 49-i and the slope and base-half codes
        /// exchanged; it is passed together with Mnt to every ball update and block removal.
        /// </summary>
        private byte[,] SMnt = new byte[50, 38];    // マップデータの左右反転
        /// <summary>
        /// Three 800×200 cloud bands stacked at y 0, 200 and 400; CRect_l holds a copy of each band
        /// placed 800 pixels to the right, so the scrolling band always covers the full width.
        /// </summary>
        private Rectangle[] CRect = new Microsoft.Xna.Framework.Rectangle[3];
        private Rectangle[] CRect_l = new Microsoft.Xna.Framework.Rectangle[3];
        /// <summary>
        /// Wind speed per band in m/s, shared by cloud scrolling, ball flight and the wind labels
        /// kept in WMsg.
        /// </summary>
        private int[] CSpeed = new int[3];
        /// <summary>
        /// Cloud offset per band in tenths of a pixel, kept between -8000 and 0 by CalcCloud.
        /// </summary>
        private int[] XWind = new int[3];
        private string[] WMsg = new string[3];
        #endregion
        #region ///////////////////// 表示用変数
        Microsoft.Xna.Framework.Content.ContentManager content;
        public Microsoft.Xna.Framework.Content.ContentManager Content { get { return content; } }
        private MessageTable M = new MessageTable();
        #endregion

        #region ///////////////////// ウインドウコントロール用定数
        /// <summary>
        /// Current and previous mouse states; CheckMouse compares them so a held button counts as
        /// one click.
        /// </summary>
        Microsoft.Xna.Framework.Input.MouseState  mouseState= Microsoft.Xna.Framework.Input.Mouse.GetState();
        Microsoft.Xna.Framework.Input.MouseState PremouseState = Microsoft.Xna.Framework.Input.Mouse.GetState();
        /// <summary>
        /// Button and message boxes in the strip below the 608-pixel terrain; CheckMouse tests
        /// clicks against them and Draw paints them.
        /// </summary>
        Rectangle FireRect    = new Rectangle(580, 612,100,25);
        Rectangle CancelRect  = new Rectangle(690, 612, 100, 25);
        Rectangle ResetRect   = new Rectangle(400, 612,100,25);
        Rectangle NetRect   = new Rectangle(10, 612,100,25);
        Rectangle MessageArea = new Rectangle(120, 612, 250, 25);
        bool NetBtnEnable = true;
        bool RstBtnEnable = true;
        bool FireBtnEnable = true;
        bool CnclBtnEnable = true;
        private Color myBaseColor = Color.White;
        #endregion

        #region ///////////////////// ボールクラス
        /// <summary>
        /// Ball 0 is fired on every shot; balls 1 and 2 are fired and drawn only in three-ball
        /// mode.
        /// </summary>
        private Ball[] ball = new Ball[3];  // ３発ボールを作るよ
        #endregion

        #region  ///////////////////////////// コンストラクタ
        /// <summary>
        /// Loads every texture into the ImageManager under the key Draw later asks for, and loads
        /// the fonts, then initialises state; sb is kept for the sound cues played on firing and
        /// explosions.
        /// </summary>
        public Stage(GameServiceContainer gsc,ImageManager im, SoundBank sb)
        {
            content = new ContentManager(gsc, "Content");

            soundBank = sb;
            // テクスチャを読み込む
            im.Load(Content.Load<Texture2D>(@"Texture\UpperCloud"), "UCloud");
            im.Load(Content.Load<Texture2D>(@"Texture\MiddleCloud"), "MCloud");
            im.Load(Content.Load<Texture2D>(@"Texture\LowerCloud"), "LCloud");
            im.Load(Content.Load<Texture2D>(@"Texture\Rock"), "Rock");
            im.Load(Content.Load<Texture2D>(@"Texture\Stay"), "Stay"); 
            im.Load(Content.Load<Texture2D>(@"Texture\LRock"), "LRock");
            im.Load(Content.Load<Texture2D>(@"Texture\RRock"), "RRock");
            im.Load(Content.Load<Texture2D>(@"Texture\kiti"), "MBase");
            im.Load(Content.Load<Texture2D>(@"Texture\kiti2"), "EBase");
            im.Load(Content.Load<Texture2D>(@"Texture\white"), "White");
            im.Load(Content.Load<Texture2D>(@"Texture\FireButton"), "Fire");
            im.Load(Content.Load<Texture2D>(@"Texture\CancelButton"), "Cancel");
            im.Load(Content.Load<Texture2D>(@"Texture\ResetButton"), "Reset");
            im.Load(Content.Load<Texture2D>(@"Texture\NetButton"), "Net");
            im.Load(Content.Load<Texture2D>(@"Texture\ABomb"), "ABomb");
            im.Load(Content.Load<Texture2D>(@"Texture\ThreeMode"), "Three");
            Arial16 = Content.Load<SpriteFont>(@"Font\Arial16");
            ArialBlack16 = Content.Load<SpriteFont>(@"Font\ArialBlack16");
            ArialBlack72 = Content.Load<SpriteFont>(@"Font\ArialBlack72");
            ArialNallow  = Content.Load<SpriteFont>(@"Font\ArialNallow");
            Japanese = Content.Load<SpriteFont>(@"Font\Japanese");
            im.Load(Content.Load<Texture2D>(@"Texture\ball"), "Ball");
            // 爆発アニメーション素材
            for (int i = 0; i < 60; i++)
            {
                // Asset names are numbered from 1 with four digits but keyed from 0, so exp0001
                // becomes Exp0 and exp0060 becomes Exp59.
                im.Load(Content.Load<Texture2D>(@"Explosion\exp" + string.Format("{0:D4}", i + 1)), "Exp" + i);
            }
            // ボールの星アニメーション素材
            for (int i = 0; i < 60; i++)
            {
                im.Load(Content.Load<Texture2D>(@"Star\star" + string.Format("{0:D4}", i + 1)), "Star" + i);
            }
            // 初期化
            Initialize();
     }
        /// <summary>
        /// Sets up the cloud bands, the network object and the three balls, and leaves Request at
        /// RESET so the first UpdatePre call generates terrain and wind.
        /// </summary>
        private void Initialize()
        {
            udpNetwork = new UdpNetwork();    // ネットワーク通信クラスインスタンス生成
            CRect[0].X = 0;
            CRect[0].Y = 0;
            CRect[0].Width = 800;
            CRect[0].Height = 200;
            CRect[1].X = 0;
            CRect[1].Y = CRect[0].Y + 200;
            CRect[1].Width = 800;
            CRect[1].Height = 200;
            CRect[2].X = 0;
            CRect[2].Y = CRect[1].Y + 200;
            CRect[2].Width = 800;
            CRect[2].Height = 200;

            //  雲の重複表示用（画面右側）
            for (int i = 0; i < 3; i++)
            {
                CRect_l[i] =CRect[i];
            }

            GameMessage = M.Messages[0];
            GameState = RESET;
            udpNetwork.Request = RESET;
            for (int i = 0; i < 3; i++)
            {
                ball[i] = new Ball();       // ボールクラスインスタンス生成
            }
        }
        /// <summary>
        /// rnd.Next(60) returns 0–59, so each band gets -30 to 29 m/s; the label text is rebuilt in
        /// the same step so it never shows an old value.
        /// </summary>
        private  void SetWind()   // 3つのエリアの風速を設定
        {
            for (int  i = 0; i < 3; i++) 
            {
                CSpeed[i] = rnd.Next(60) -30;
                WMsg[i] = "Wind:" + CSpeed[i] + "m/s";
            }
        }
        /// <summary>
        /// Builds the terrain in passes: a random surface line, solid fill below it, slope pieces,
        /// the two carved bases, scattered tickets, and finally the mirrored copy in SMnt.
        /// </summary>
        private  void MakeMountain()
        {
            // This local generator, seeded from the tick count, hides the field rnd for the rest
            // of the method.
            System.Random rnd =new System.Random(System.Environment.TickCount);        //　擬似乱数発生器初期化
            // 自陣地と敵陣地を決める
            MyBaseX = rnd.Next(10) + 38;
            EnBaseX = rnd.Next(10) + 1;
            // 山データ初期化
            int n1; int n2;
            int i; int j;
            // Clears rows 0–36 of every column before the new surface is drawn.
            for( i=0;i<50;i++)
            {
                for(j=0;j<37;j++)
                {
                    Mnt[i, j] = 0;
                }
            }

            // 山データ作成
            int y = rnd.Next(12) + 25;
            // Marks one surface cell per column. Because y grows downward, the steps -4..-1 for
            // columns 15–24 climb and +1..+4 for columns 25–34 descend, which forms a peak.
            // Example: from y 30, four steps of -4 reach row 14.
            for (i = 0; i < 50; i++)
            {
                if (i < 15) { y += rnd.Next(3) -1; }          // 左端はなだらか
                else if (i < 25) { y += rnd.Next(4) -4; }     // 中央はけわしく
                else if (i < 35) { y += rnd.Next(4) +1; }     // けわしく
                else { y += rnd.Next(3) -1; }               // 右端はなだらか
                // Clamping keeps the row inside the 38-row grid when the random walk overshoots.
                if (y > 37) { y = 37; } else if (y < 0) y = 0;
                Mnt[i, y] = 1;
            }
            // 山データ補完
            for (i = 0; i < 50; i++)
            {
                // Because j ascends, each rock cell marks the cell below it, which the next
                // iteration then sees, so the surface cell fills solid rock down to row 37.
                for (j = 0; j < 37; j++)
                {
                    if (Mnt[i,j] == 1) { Mnt[i, j+1] = 1; }
                }
            }

            // 山データ最適化
            for (i = 1; i < 50; i++)
            {
                // Turns an empty cell into slope piece 2 when the cell to its left in the same row
                // and the cell below it are rock; only code 1 counts, so slopes never grow from
                // other slopes.
                for (j = 36; j >= 0; j--)
                {
                    if(Mnt[i-1,j]==1 && Mnt[i,j+1]==1 && Mnt[i,j]==0){ Mnt[i, j] = 2;}
                }
            }           
            // Matching pass for code 3, using the right neighbour; for each column i, the base
            // carving runs inside this loop right after the column's slope check.
            for (i = 0; i < 49; i++)
            {
                for (j = 36; j >= 0; j--)
                {
                    if (Mnt[i + 1, j] == 1 && Mnt[i , j+1] == 1 && Mnt[i, j] == 0) { Mnt[i, j] = 3; }
                }
            //  陣地データ作成
                if(i==EnBaseX ) 
                {
                    // Finds the topmost non-empty cell n1 of the column; the base sprite sits one
                    // row above it (n1-1) across this column and the next.
                    for(n1=0;n1<38;n1++)
                    {
                        if(Mnt[i,n1]!=0)
                        {
                            Mnt[i, n1-1] = 14;
                            Mnt[i+1 , n1-1] = 15;
                            for(n2=n1;n2<38;n2++)
                            {
                                if(n2 < n1+3) 
                                {
                                    // The three rows from n1 down get support codes 0x12/0x13 and
                                    // every row below becomes rock. Example: n1 = 30 puts the base
                                    // at row 29, supports at rows 30–32, and EnBaseY = 28×16 =
                                    // 448.
                                    Mnt[i,n2] = 0x12;
                                    Mnt[i+1,n2] = 0x13;
                                }
                                else
                                {
                                    Mnt[i,n2] = 1;
                                    Mnt[i+1,n2] = 1;
                                }
                                // EnBaseY gets the same value on every pass of the inner loop: the
                                // pixel row one tile above the base row.
                                EnBaseY = (n1-2) * 16;
                            }
                            break;
                        }
                    }
                }
                // Same carving for the own base, with codes 16/17 instead of 14/15.
                if(i==MyBaseX ) 
                {
                    for(n1=0;n1<38;n1++)
                    {
                        if(Mnt[i,n1]!=0)
                        {
                            Mnt[i, n1-1] = 16;
                            Mnt[i+1 , n1-1] = 17;
                            for(n2=n1;n2<38;n2++)
                            {
                                if(n2 < n1+3) 
                                {
                                    Mnt[i,n2] = 0x12;
                                    Mnt[i+1,n2] = 0x13;
                                }
                                else
                                {
                                    Mnt[i,n2] = 1;
                                    Mnt[i+1,n2] = 1;
                                }
                                MyBaseY = (n1-2) * 16;
                            }
                            break;
                        }
                    }
                }
            }
            // 核爆弾モード引き換え券の設置
            int xx1; int yy1 ;
            // Retries until it hits an empty cell in rows 0–19 strictly between the two base
            // columns; one A-bomb ticket (4) is placed this way, then four three-ball tickets (5).
            do
            {
                xx1 = rnd.Next(0, 37);
                yy1 = rnd.Next(0, 20);
            } while((MyBaseX <= xx1) || (EnBaseX >= xx1) || (Mnt[xx1,yy1]!=0) );
            Mnt[xx1, yy1] = 4;      // 核爆弾モード券設置
            int Cnt = 0;
            while (Cnt < 4)
            {
                xx1 = rnd.Next(0, 37);
                yy1 = rnd.Next(0, 20);
                // A rejected position just retries, so Cnt counts only tickets actually placed.
                if((MyBaseX <= xx1) || (EnBaseX >= xx1) || (Mnt[xx1,yy1]!=0) ) continue;
                Mnt[xx1, yy1] = 5;//  スリーモード券設置
                Cnt++;
            }
            // 相手基地の山データを左右反転させた
            for (i = 0; i < 50; i++)
            {
                for (j = 0; j < 38; j++)
                {
                    // Slope codes 2/3 and base halves 14↔17 and 15↔16 are exchanged so left and
                    // right pieces still face the right way after the flip; all other codes are
                    // copied unchanged.
                    byte data = Mnt[i, j];
                    if (data == 2) data = 3; 
                    else if (data == 3) data = 2;
                    else if (data == 14) { data = 17;}      // 陣地データ
                    else if (data == 15) { data = 16;}      // 陣地データ
                    else if (data == 16) { data = 15;}      // 陣地データ
                    else if (data == 17) { data = 14;}      // 陣地データ
                    // Column i lands at 49-i. Example: enemy base halves at columns 5 and 6 become
                    // codes 17 and 16 at columns 44 and 43, so in SMnt they read as an own base.
                    SMnt[49 - i, j] = data;
                }
            }

        }
        /// <summary>
        /// Scrolls each band by its wind speed once per Update call; a positive speed moves the
        /// clouds left. Example: speed 20 lowers XWind by 20 per call, which is 2 pixels, and after
        /// 400 calls it wraps from -8000 back to 0.
        /// </summary>
        private  void CalcCloud()
        {
            for (int i = 0; i < 3; i++)
            {   
                XWind[i]-= CSpeed[i];
                if (XWind[i] < -8000) XWind[i] = 0;
                else if (XWind[i] > 0) XWind[i] = -8000;
                // Dividing by 10 gives an X between -800 and 0, and the second copy 800 pixels
                // further right fills the gap.
                CRect[i].X =  XWind[i]/10;
                CRect_l[i].X = CRect[i].X + 800;
            }
        }
        /// <summary>
        /// Reads the mouse once per Update call and turns a fresh left click into a request change
        /// or a button action. Outside the button row, a click in the top-left 10×10 corner toggles
        /// the debug overlay. A click right of x 790 toggles A-bomb mode when y is under 10, or
        /// three-ball mode when y is 10–19.
        /// </summary>
        private  void CheckMouse()
        {
            mouseState = Microsoft.Xna.Framework.Input.Mouse.GetState();
            // Acts only on the call where the left button goes from released to pressed.
            if(
                (PremouseState.LeftButton != mouseState.LeftButton ) && 
                (mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed ) 
            )
            {
                // Button hits use strict comparisons, so the outer pixel of each box does not
                // count; this vertical test is shared by all four buttons on the row.
                if(
                    ( mouseState.Y > FireRect.Y ) && 
                    ( mouseState.Y < FireRect.Y + FireRect.Height )
               )
                 {
                    if(
                        ( mouseState.X > FireRect.X ) && 
                        ( mouseState.X < FireRect.X + FireRect.Width )
                   )
                    {
                        // Each Fire click advances the aim: from IDLE it starts the angle gauge,
                        // the next click fixes the angle and starts power, and the third requests
                        // the shot. In other states Fire does nothing.
                        if( FireBtnEnable )
                        {
                            if(udpNetwork.Request == IDLE)
                            {
                                udpNetwork.Request = RADIAN_MOVING;
                            }
                            else if(udpNetwork.Request == RADIAN_MOVING)
                            {
                                udpNetwork.Request = POWER_MOVING;
                            }
                            else if(udpNetwork.Request == POWER_MOVING)
                            {
                                udpNetwork.Request = MASTER_FIRE;
                            }
                        }
                    }
                    if(
                        ( mouseState.X > CancelRect.X ) && 
                        ( mouseState.X < CancelRect.X + CancelRect.Width )
                    )
                    {
                        if( CnclBtnEnable )
                        {
                           // Codes below MASTER_FIRE (idle, reset and both gauge phases) become
                           // CANCEL, which Update turns back into IDLE with the gauges zeroed;
                           // during a search, Cancel instead ends the search and re-enables the
                           // buttons.
                           if(udpNetwork.Request < MASTER_FIRE)
                            {
                                udpNetwork.Request = CANCEL;
                            }
                            else if(udpNetwork.Request == SEARCHING)
                            {
                                GameMessage = M.Messages[0];
                                udpNetwork.Request = IDLE;
                                NetBtnEnable = true;
                                RstBtnEnable = true;
                                FireBtnEnable = true;
                            }
                        }
                    }
                    if(
                        ( mouseState.X >ResetRect.X ) && 
                        ( mouseState.X < ResetRect.X + ResetRect.Width  )
                    )
                    {
                        if( RstBtnEnable )
                        {
                            udpNetwork.Request = RESET;
                            DisConMsg = false;
                        }
                    }
                    if(
                        ( mouseState.X >NetRect.X ) && 
                        ( mouseState.X < NetRect.X + NetRect.Width  )
                    )
                    {
                        if( NetBtnEnable )
                        {
                            BaseExp = false;
                            // The receive thread is created once and reused on later clicks; the
                            // search is sent on every click while the button is enabled.
                            if(!udpNetwork.RcvThread)
                            {
                                udpNetwork.MakeUdpRcvThread();
                             }
                            udpNetwork.SearchSend();
                            GameMessage = M.Messages[3];
                            // Disabling Net, Reset and Fire stops a second search or a local shot
                            // from starting while the search runs.
                            NetBtnEnable = false;
                            RstBtnEnable = false;
                            FireBtnEnable = false;
                            DisConMsg = false;
                        }
                    }
                }
                else if((mouseState.X < 10) && (mouseState.Y < 10)) { dbg =!dbg; }
                else if((mouseState.X > 790) && (mouseState.Y < 10)) { AbombMode = !AbombMode;}
                else if((mouseState.X > 790) && (mouseState.Y < 20)) { ThreeMode = !ThreeMode;}
            }
            // Stored after all the tests so the next call can detect the next press.
            PremouseState = mouseState;
         }
        /// <summary>
        /// Decides who shoots next once a shot and any wind sync are done. After the player's own
        /// shot, networked play waits for the opponent (GAME_START) and offline play returns to
        /// IDLE. After the opponent's shot, or after the parent's wind sync, it is the player's
        /// turn again.
        /// </summary>
        private void ChangeTurn()
        {
            if(InReq == MASTER_FIRE_END ||InReq ==  WIND_2ND)
            {
                if(NetOk)
                {
                    udpNetwork.Request = GAME_START;
                   GameMessage = M.Messages[2];
                }
                else  udpNetwork.Request = IDLE;
                // Tickets collected during the shot take effect now and are then cleared, so a
                // mode lasts only for the one shot after the shot that collected it.
                AbombMode = AbombModeReady;
                AbombModeReady = false;
                ThreeMode = ThreeModeReady;
                ThreeModeReady = false;
            }
            else if(InReq == SLAVE_FIRE_END ||InReq ==  WIND_REQ)
            {
                // EnThreeMode is cleared so balls 1 and 2 stop being drawn for the finished
                // opponent shot.
                udpNetwork.Request = IDLE;
                EnThreeMode = false;
                GameMessage = M.Messages[1];
            }
        }
        private void MakeInvMount()
        {
        }
        /// <summary>
        /// Unpacks the parent's terrain and wind on the child. The raw bytes become SMnt, and the
        /// flipped copy with left/right codes swapped becomes Mnt, so the child's own base ends up
        /// on the right just as it does on the parent.
        /// </summary>
        private void RcvDataProc()  
        {
            for (int i = 0; i < 50; i++)
            {
                for (int j = 0; j < 38; j++)
                {
                    // RcvMnt is column-major with 38 bytes per column: cell (i, j) is byte j +
                    // i×38, so (2, 5) is byte 81, and the 50 columns fill bytes 0–1899.
                    byte data = udpNetwork.RcvMnt[j + i * 38];
                    SMnt[i, j] = data;
                    if (data == 2) data = 3;
                    else if (data == 3) data = 2;
                    else if (data == 14) { data = 17; }      // 陣地データ
                    else if (data == 15) { data = 16; }      // 陣地データ
                    else if (data == 16) { data = 15; }      // 陣地データ
                    else if (data == 17) { data = 14; }      // 陣地データ
                    else if (data == 18) { data = 19; }      // 陣地データ
                    else if (data == 19) { data = 18; }      // 陣地データ
                    Mnt[49 - i, j] = data;
                    // Base positions are recovered from the left-half codes after the swap. A base
                    // tile at row j gives the pixel row (j-1)×16, which matches MakeMountain's
                    // (n1-2)×16. Example: the parent's own base at columns 40–41 becomes the
                    // child's enemy base with EnBaseX = 8.
                    if (data == 14) {EnBaseY = (j-1)*16;EnBaseX = 49 - i;}
                    if (data == 16) { MyBaseY = (j-1)*16; MyBaseX = 49 - i;}
                }
            }
            for (int i = 0; i < 3; i++)
            {
                // The three wind bytes follow the map at 1900–1902 and are decoded as 60 minus the
                // byte, so a byte of 50 gives 10 m/s.
                CSpeed[i] = 60 - udpNetwork.RcvMnt[1900 + i];
                WMsg[i] = "Wind:" + CSpeed[i] +"m/s";
            }
         }

         /// <summary>
         /// Gives Ball.BlockRemove the shooter's map first: Mnt with true for an own shot, SMnt
         /// with false for the opponent's. Any other request removes nothing.
         /// </summary>
         private void BlockRemove(int bnum)
        {
            if(InReq == MASTER_FIRE_END )
            {
                ball[bnum].BlockRemove(ref Mnt,ref SMnt,true ,BaseExp);
            }
            else if(InReq == SLAVE_FIRE_END )
            {
                ball[bnum].BlockRemove(ref SMnt, ref Mnt, false,BaseExp);
            }
        }

        #endregion

            

        //   ウィンドウが閉じるときに自身の通信ポートを解放
        public void Closing()
        {
            // Releases the network port when the window closes.
            udpNetwork.Closing();
        }
        #region //////////////////////////////////////////////////// UpdatePre
        /// <summary>
        /// Handles the non-play requests while GameNow is false and sets GameNow once the request
        /// is IDLE or GAME_START. Connection steps repeat on every call while the request stays the
        /// same, so each send is retried until the request moves on.
        /// </summary>
        public void UpdatePre(GameTime gameTime)
        {
            if (GameNow) { return; }   // ゲームプレイ中は何もしない
            if (GeneralCnt > 0) { GeneralCnt++; }
           // RESET regenerates wind and then terrain and drops to IDLE, which the next call turns
           // into play.
           if (udpNetwork.Request == RESET)        // 地形生成
            {
               SetWind();
                MakeMountain();
                udpNetwork.Request = IDLE;
           }
           else if (udpNetwork.Request == START_GAME)    // ネットワーク接続要求 
           {
               // About 120 calls after Update set GeneralCnt to 1, GParent chooses the parent path
               // (CONNECTING_MASTER) or the child path (CONNECTING_SLAVE).
               if (GeneralCnt > 120)
               {
                   if (udpNetwork.GParent)
                   {
                       udpNetwork.Request = CONNECTING_MASTER;   // 親だよ
                   }
                   else
                   {
                       udpNetwork.Request = CONNECTING_SLAVE;    // 子だよ
                   }
                   GeneralCnt = 0;
                }
           }
           else if (udpNetwork.Request == CONNECTING_MASTER)
           {
               NetBtnEnable = false;         // 接続済みであることを表示しボタンを押せなくする
               // Sent again on every call while the request stays CONNECTING_MASTER.
               udpNetwork.SendMountData();     // 相手に地形を送信する
           }
           else if (udpNetwork.Request == START_MAKE_MOUNTAIN2)          
           {
               // MakeMountain runs again on each call that still sees this request, and each new
               // map is sent together with the current wind.
               MakeMountain();              // 地形を作成する
               udpNetwork.SendActualMData(Mnt,CSpeed);
           }
           else if (udpNetwork.Request == ACTUAL_WIND_ACK)
           {
               // Parent side: the child has acknowledged, so the network game is marked live and
               // the parent takes the first shot from IDLE.
               GameMessage = M.Messages[1];
                NetOk = true;       // チャレンジャー　ネットワークOKとする
               udpNetwork.Request = IDLE;
           }
           else if (udpNetwork.Request == CONNECT_GET_REQ) // 親の地形を受け取ってチャレンジャーから返信
           {
               udpNetwork.SendMAck();
           }
           else if (udpNetwork.Request == ACTUAL_WIND_1ST )          
           {
               // Child side: acknowledges, loads the parent's map and wind, then waits in
               // GAME_START for the parent's first shot.
               udpNetwork.SendMRAck();
               RcvDataProc();
               udpNetwork.Request = GAME_START;
               NetOk = true;
               GameMessage = M.Messages[2];
           }
            else if( (udpNetwork.Request == IDLE)||(udpNetwork.Request == GAME_START))       // 親も子もゲーム開始になる      
            {
                // Entering play clears the gauges and both bonus modes, so a reset or a new
                // connection never carries a mode over.
                Power = 0;
                Radian = 0;
                ThreeMode = false;
                AbombMode = false;
                GameNow = true;
            }
        }
        #endregion

        /// <summary>
        /// Per-frame play logic while GameNow is true. It reads clicks, acts on the request, checks
        /// whether the shot has finished and whose turn is next, refreshes the button states, then
        /// moves the balls. The network object is updated first, even when not playing.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            udpNetwork.Update();
            if (!GameNow) { return; }   // ゲームプレイ中でなければ何もしない
            if (GeneralCnt > 0) { GeneralCnt++; }     // ウェイト
            CheckMouse();
            // InReq is taken after CheckMouse, so a click handled in this call is acted on in the
            // same call.
            InReq = udpNetwork.Request;
            CalcCloud();

            // RESET hands control back to UpdatePre, which regenerates the map.
            if(InReq == RESET )
            {
                GameNow = false;
                BaseExp = false;
                NetOk = false;
                GameMessage = M.Messages[0];    // 「ゲーム中ではありません」
            }
            else if (InReq == RADIAN_MOVING)  // 角度 ゲージは動きっ放し
            {
                // The angle runs from 0 to 180 at 120 per second and then wraps; the fire step and
                // the gauge fold it to 0–90–0.
                Radian += (int)(gameTime.ElapsedGameTime.TotalSeconds * 120);
                if (Radian > 180) Radian = 0;
            }
            else if (InReq == POWER_MOVING)  // パワー ゲージは動きっ放し
            {
                // Power runs from 0 to 400 at 300 per second and then wraps, and is folded later
                // to 0–200–0. Each step drops the fractional part of that call's increment.
                Power += (int)(gameTime.ElapsedGameTime.TotalSeconds * 300);
                if (Power > 400) Power = 0;
            }
            else if (InReq ==MASTER_FIRE)   // 発射
            {       
                // Folding makes the gauge rise and then fall: Power 260 gives 140, and Radian 120
                // gives 60.
                int iPow = Power > 200 ? 400- Power : Power;
                int iRad = Radian > 90 ? 180 -Radian : Radian;

                // The own shot starts from the base column in pixels and passes -1 where an
                // opponent shot passes a second, mirrored base position.
                int BaseX = MyBaseX*16;                 // 自分のベース位置計算
                ExpPow = AbombMode ? (byte)4 : (byte)1; // 爆発力セット
                ball[0].Fire(iRad, iPow, BaseX, -1, MyBaseY, ExpPow, CSpeed);
                if (ThreeMode)
                {
                    // Three-ball mode adds two balls 5 degrees either side of the aimed angle,
                    // with the same power.
                    ball[1].Fire(iRad -5, iPow, BaseX, -1, MyBaseY, ExpPow, CSpeed);
                    ball[2].Fire(iRad +5, iPow, BaseX, -1, MyBaseY, ExpPow, CSpeed);
                }
                
                // In a network game the shot parameters are sent to the peer, whose SLAVE_FIRE
                // branch fires from them.
                if(NetOk)
                {
                    udpNetwork.Fire(iRad, iPow,ExpPow,ThreeMode);
                }
                udpNetwork.Request = MASTER_BALL_MOVING;
                soundBank.PlayCue("bigshot1");
            }
            else if (InReq == SLAVE_FIRE)
            {
                udpNetwork.Request = SLAVE_BALL_MOVING;
                soundBank.PlayCue("bigshot1");
                int Pow = udpNetwork.RcvPower;
                int Rad = udpNetwork.RcvRadian;

                EnThreeMode = udpNetwork.ThreeMode;
                ExpPow = udpNetwork.RcvExPow;
                    // The opponent's base is given from both sides: (EnBaseX+1)×16 here and
                    // (48-EnBaseX)×16 in the mirrored layout. Example: EnBaseX 8 gives 144 and
                    // 640.
                    int BaseX =( EnBaseX +1 )* 16;   // 相手のベース位置計算　その１
                    int BaseX2 = (48- EnBaseX) * 16;   // 相手のベース位置計算　その２
                ball[0].Fire(Rad, Pow, BaseX, BaseX2, EnBaseY, ExpPow, CSpeed);
                if (EnThreeMode)
                {
                    ball[1].Fire(Rad - 5, Pow, BaseX, BaseX2, EnBaseY, ExpPow, CSpeed);
                    ball[2].Fire(Rad +5, Pow, BaseX, BaseX2, EnBaseY, ExpPow, CSpeed);
                }
            }
            else if ((InReq == MASTER_BALL_MOVING) ||(InReq == SLAVE_BALL_MOVING))
            {
            }
            else if (InReq == CANCEL)
            {
                // Drops back to IDLE with both gauges zeroed, so the next Fire click starts aiming
                // again.
                udpNetwork.Request = IDLE;
                Power = 0;
                Radian = 0;
            }            
            else if (InReq == CONNECT_REQ)                // 子から呼び出し
            {
                udpNetwork.SendConnect(true);               // 相手に地形を送付依頼
            }
            else if (InReq == START_GAME)// 接続中
            {
                // On the first call in START_GAME the child sends its connect message; GeneralCnt
                // = 1 then starts the wait, and GameNow = false passes control to UpdatePre, which
                // finishes the countdown.
                if (GeneralCnt == 0)
                {
                    if( !udpNetwork.GParent)
                    {
                            udpNetwork.SendConnect(false);
                    }
                    GeneralCnt = 1;
                    GameNow = false;                // ウェイトのため
                }
            }
            else if (InReq == WIND_REQ)
            {
                // Parent side of the wind sync: once windReady is set, the final wind is sent and
                // the turn passes to the parent (IDLE).
                if (udpNetwork.windReady)
                {
                    udpNetwork.SendActualWData(CSpeed);         // 最終確認
                    ChangeTurn();
}
            }
            else if (InReq == WIND_1ST)
            {
                // Child side: acknowledges the parent's wind once windReady is set.
                if(udpNetwork.windReady)
                {
                    udpNetwork.SendWindAck();
                }
            }
            else if (InReq == WIND_2ND)
            {
                    // The wind arrives in the first three bytes of RcvMnt, decoded as 60 minus the
                    // byte as in RcvDataProc; the turn then passes to the opponent.
                    for (int i = 0; i < 3; i++)
                    {
                        CSpeed[i] = 60 - udpNetwork.RcvMnt[i];
                        WMsg[i] = "Wind:" + CSpeed[i]+"m/s";
                    }
                ChangeTurn();
              }
            else if (InReq == DISCONNECTED)
            {
                // On disconnect the port is closed and the game drops to local play, with Reset
                // and Net usable again and a message overlay shown.
                udpNetwork.Closing();
                NetOk = false;
                RstBtnEnable = true;
                NetBtnEnable = true;
                DisConMsg = true;
                udpNetwork.Request = IDLE;
            }

            // ボールがゼロのとき、相手に移るか自分の継続か確認する
            int[] ExCnt = new int[3];
                // The ExpCnt values of the three balls drive the timing below; ExPCnt is their
                // bitwise OR, so it is 0 only when all three are 0.
                ExCnt[0] = ball[0].ExpCnt;
                ExCnt[1] = ball[1].ExpCnt;
                ExCnt[2] = ball[2].ExpCnt;
            int ExPCnt = ExCnt[0]|ExCnt[1]|ExCnt[2];
            for (int i = 0; i < 3; i++)
            {
                // Terrain is removed at explosion step 30, or already at step 2 once a base has
                // been hit.
                if (((ExCnt[i] == 2) && BaseExp) ||(ExCnt[i]==30))          // 陣地破壊要求がある場合のみ
                {
                    BlockRemove(i);
                }
         }
            // && binds tighter than ||, so the shot is over when ExPCnt is 60, or when the request
            // is a FIRE_END code and the GeneralCnt wait has reached 60.
            if((ExPCnt == 60)||((InReq == MASTER_FIRE_END) ||( InReq == SLAVE_FIRE_END)) &&(GeneralCnt == 60))
            {   // すべてのボールが動作停止  or  待ち時間延長
                GeneralCnt = 0;
                // A base hit ends the match: the parent tells the peer, the connection is closed,
                // and Net and Reset become usable again.
                if (BaseExp) 
                {
                    if(NetOk && udpNetwork.GParent)
                    {
                        udpNetwork.sendEnd();
                    }
                    NetOk = false;
                    udpNetwork.GParent = false;
                    udpNetwork.Closing();           // 通信中だったらここで切る
                    NetBtnEnable =true;             // ネットワーク終了したら再接続可能に
                    RstBtnEnable = true;            // リセットボタン押せるように
                    FireBtnEnable = false;
                    CnclBtnEnable = false;

                }
                else if(udpNetwork.GParent && (InReq == SLAVE_FIRE_END))
                {
          // After the child's shot, the parent rerolls the wind with a 1 in 4 chance (rnd.Next(4)
          // returns 0–3), sends it when networked, and starts the wind sync.
          if (rnd.Next(4) == 1)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                CSpeed[i] = rnd.Next(60) - 30;
                                WMsg[i] = "Wind:" + CSpeed[i]+"m/s";
                            }
                       }
                   if(NetOk)
                   {
                       udpNetwork.SendWind();
                   }
                    udpNetwork.Request = WIND_REQ;        // 風速同期開始 
                }
                else if (!udpNetwork.GParent && (InReq == MASTER_FIRE_END ) && NetOk )
                {
                    // The child, after its own shot, waits for the parent's wind before giving up
                    // the turn.
                    udpNetwork.Request = WIND_1ST;
                }
                else if (((udpNetwork.GParent)||(!NetOk)) && (InReq == MASTER_FIRE_END) )
                {
                    // The parent or an offline player after an own shot, and the child after the
                    // opponent's shot, change turn directly without a wind sync.
                    ChangeTurn();
                }
                else if( !udpNetwork.GParent && (InReq == SLAVE_FIRE_END ))
                {
                    ChangeTurn();
                }
            }
            // Folded values for the gauge bars, using the same mapping as the fire step.
            RadValue = Radian > 90 ? 180 - Radian : Radian;
            PowValue = Power > 200 ? 400 - Power : Power;
            // ボタンの灰色表示
            if (udpNetwork.Request >= START_GAME)
            {
                // Any request from START_GAME upward (connection, waiting for the opponent, the
                // opponent's shot, wind sync, disconnect) greys out Fire and Cancel.
                FireBtnEnable= false;
                CnclBtnEnable = false;
            }
            else 
            { 
                // Below START_GAME, Fire is re-enabled except while searching; Cancel stays usable
                // so a search can be stopped.
                if(udpNetwork.Request != SEARCHING)FireBtnEnable = true; 
                CnclBtnEnable = true;
            }
            NetBtnCol = NetBtnEnable ? Color.White : Color.DarkGray;
            RstBtnCol = RstBtnEnable ? Color.White : Color.DarkGray;
            FireBtnCol = FireBtnEnable ? Color.White : Color.DarkGray;
            CnclBtnCol = CnclBtnEnable ? Color.White : Color.DarkGray;

            // The base tint shows the active modes: gold for both, salmon for A-bomb, green for
            // three-ball.
            if(AbombMode && ThreeMode) { myBaseColor = Color.Gold; }
            else if(AbombMode) { myBaseColor = Color.LightSalmon; }
            else if( ThreeMode ) { myBaseColor = Color.LightGreen; }
            else myBaseColor = Color.White;
                    


            // ボール移動計算
            byte CollRtn = 0;
            // Each ball moves against both maps and returns its flag set; the results of all three
            // balls are merged into CollRtn.
            for (int i = 0; i < 3; i++)
            {
                byte TmpRtn = ball[i].Update(gameTime, ref Mnt, ref SMnt);
                // A ticket is recorded only when the normal-explosion bit is set, and the base-hit
                // branch runs only when that bit is absent.
                if ((TmpRtn & NORMAL_BOMB) == NORMAL_BOMB)
                {
                    soundBank.PlayCue("bakuhatu01");
                    if ((TmpRtn & ABOMB_GET) == ABOMB_GET) { AbombModeReady = true; }     // 核爆弾券ゲット！！
                    else if ((TmpRtn & THREE_GET) == THREE_GET) { ThreeModeReady = true; }  // スリー券ゲット！！
                }
                else if ((TmpRtn & BASE_BOMB) == BASE_BOMB)
                {
                    soundBank.PlayCue("bakuhatu03");
                    // BaseExp ends the match in the turn logic above on the next call; Win comes
                    // from the GAME_WIN bit of the same result.
                    BaseExp = true;
                    if ((TmpRtn & GAME_WIN) == GAME_WIN) { Win = true; } else { Win = false;}
                }
                CollRtn |= TmpRtn ;
            }
            // Zero means no ball returned any flag, not even FLYING, so the shot is over, and
            // BALL_MOVING + 1 becomes the matching FIRE_END code (5→6, 55→56).
            if (CollRtn == 0)
            {
                if ((udpNetwork.Request == MASTER_BALL_MOVING) || (udpNetwork.Request == SLAVE_BALL_MOVING))
                {
                    udpNetwork.Request += 1;
                    Power = 0;                  // パワー＆ラディアン初期化
                    Radian = 0;
                    // If no explosion is still counting, GeneralCnt starts the 60-call wait that
                    // the turn check above uses in place of ExPCnt reaching 60.
                    if (ExPCnt == 0) { GeneralCnt = 1; }
                }
            }

        }



        #region //////////////////////////////////////// Draw
        /// <summary>
        /// Draws back to front: clouds, terrain, wind labels, the aiming scale and bars, balls,
        /// buttons and message, then overlays. It only reads state set by Update and UpdatePre.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, ImageManager im)
        {
            // 雲描画
            spriteBatch.Draw(im["UCloud"], CRect[0], Color.White);
            spriteBatch.Draw(im["MCloud"], CRect[1], Color.White);
            spriteBatch.Draw(im["LCloud"], CRect[2], Color.White);

            // The second copy of each band, 800 pixels to the right, fills the space the scrolled
            // first copy leaves.
            spriteBatch.Draw(im["UCloud"], CRect_l[0], Color.White);
            spriteBatch.Draw(im["MCloud"], CRect_l[1], Color.White);
            spriteBatch.Draw(im["LCloud"], CRect_l[2], Color.White);
            // 地形表示
            for (int i= 0; i < 50; ++i)
            {
                for (int j = 0; j < 38; ++j)
                {
                    // Each cell is a 16-pixel tile drawn at (column×16, row×16).
                    if (Mnt[i, j] == 1)
                    {
                        spriteBatch.Draw(im["Rock"], new Rectangle(i * 16, j * 16, 16, 16), Color.White);
                    }
                    else if (Mnt[i, j] == 2)
                    {
                        spriteBatch.Draw(im["RRock"], new Rectangle(i * 16, j * 16, 16, 16), Color.White);
                    }
                    else if (Mnt[i, j] == 3)
                    {
                        spriteBatch.Draw(im["LRock"], new Rectangle(i * 16, j * 16, 16, 16), Color.White);
                    }
                    else if(Mnt[i,j] == 4)
                    {
                        spriteBatch.Draw(im["ABomb"], new Rectangle(i * 16, j * 16, 16, 16), Color.White);
                    }
                    else if(Mnt[i,j] == 5)
                    {
                        spriteBatch.Draw(im["Three"], new Rectangle(i * 16, j * 16, 16, 16), Color.White);
                    }
                    else if (Mnt[i, j] == 14)
                    {
                        // Base and support sprites are 32 pixels wide and are drawn only from the
                        // left-half codes (14, 16, 0x12), covering the right-half tile; codes 15,
                        // 17 and 0x13 draw nothing themselves.
                        spriteBatch.Draw(im["EBase"], new Rectangle(i * 16, j * 16, 32, 16), Color.White);
                    }
                    else if (Mnt[i, j] == 16)
                    {
                        spriteBatch.Draw(im["MBase"], new Rectangle(i * 16, j * 16, 32, 16), myBaseColor);
                    }
                    else if ((Mnt[i, j] == 0x12))
                    {
                        spriteBatch.Draw(im["Stay"], new Rectangle(i * 16, j * 16, 32, 16), Color.White);
                    }
               }
            }
            // 風速表示
            for (int i = 0; i < 3; i++)
            {
                // Each label is drawn twice, black one pixel down and right and then white, which
                // gives a drop shadow; the larger texts below use the same method.
                spriteBatch.DrawString(ArialBlack16, WMsg[i], new Vector2(11, CRect[i].Y + 11), Color.Black);
                spriteBatch.DrawString(ArialBlack16, WMsg[i], new Vector2(10, CRect[i].Y + 10), Color.White);
            }

            // The scale is shown for every request below GAME_START, including the connection
            // steps.
            if (udpNetwork.Request < GAME_START)
            {
                //  入射角・仰角設定
                spriteBatch.DrawString(ArialBlack16, "Angle", new Vector2(507, 26), Color.Black);
                spriteBatch.DrawString(ArialBlack16, "Power", new Vector2(507, 46), Color.Black);
                spriteBatch.DrawString(ArialBlack16, "Angle", new Vector2(506, 25), Color.White);
                spriteBatch.DrawString(ArialBlack16, "Power", new Vector2(506, 45), Color.White);

                // 目盛描画
                spriteBatch.Draw(im["White"], new Rectangle(RX, RY, 180, 16), Color.DarkGray);
                spriteBatch.Draw(im["White"], new Rectangle(PX, PY, 200, 16), Color.DarkGray);
                // 角度目盛
                for (int i = 0; i <= 90; i += 20)
                {
                    // Angle ticks every 20 degrees at 2 pixels per degree; the labelled green
                    // ticks at 10, 30 … 90 fall between them.
                    spriteBatch.Draw(im["White"], new Rectangle(RX + (i * 2) - 1, RY - 4, 2, 4), Color.White);
                }
                // 角度キャプション
                for (int i = 10; i <= 90; i += 20)
                {
                    spriteBatch.DrawString(ArialNallow, i.ToString(), new Vector2(RX + (i * 2) - 5, RY - 17), Color.White);
                    spriteBatch.Draw(im["White"], new Rectangle(RX + (i * 2) - 1, RY - 4, 2, 4), Color.LightGreen);
                }
                // パワー目盛
                for (int i = 0; i <= 200; i += 10)
                {
                    // Power ticks every 10 units at 1 pixel per unit, with labelled orange ticks
                    // every 40.
                    spriteBatch.Draw(im["White"], new Rectangle(PX + i - 1, PY + 16, 2, 4), Color.White);
                }
                // パワーキャプション
                for (int i = 0; i <= 200; i += 40)
                {
                    spriteBatch.DrawString(ArialNallow, i.ToString(), new Vector2(PX + i - 5, PY + 22), Color.White);
                    spriteBatch.Draw(im["White"], new Rectangle(PX + i - 1, PY + 16, 2, 4), Color.Orange);
                }
            }
            // 入射角ゲージ
            if ((udpNetwork.Request >= RADIAN_MOVING) && (udpNetwork.Request < GAME_START))
            {   // 角度値をメータ、値を数値表示
                // The bars appear from RADIAN_MOVING up to GAME_START; RadValue ×2 maps 0–90
                // degrees onto the 180-pixel angle scale.
                spriteBatch.Draw(im["White"], new Rectangle(RX, RY, RadValue *2, 16), Color.Green);
                spriteBatch.DrawString(Arial16, RadValue.ToString(), new Vector2(RX + 210, RY), Color.Yellow);
                // パワーゲージ
                spriteBatch.Draw(im["White"], new Rectangle(PX, PY, PowValue, 16), Color.Red);
                spriteBatch.DrawString(Arial16, PowValue.ToString(), new Vector2(PX + 210, PY), Color.Yellow);
            }

            ball[0].Draw(gameTime, spriteBatch, im);
            // Balls 1 and 2 are drawn only when either side is in three-ball mode.
            if (ThreeMode || EnThreeMode)
            {
                ball[1].Draw(gameTime, spriteBatch, im);
                ball[2].Draw(gameTime, spriteBatch, im);
            }
            // ボタン描画
            spriteBatch.Draw(im["Fire"], FireRect, FireBtnCol);
            spriteBatch.Draw(im["Cancel"], CancelRect, CnclBtnCol);
            spriteBatch.Draw(im["Reset"], ResetRect, RstBtnCol);
            spriteBatch.Draw(im["Net"], NetRect, NetBtnCol);
            spriteBatch.Draw(im["White"], MessageArea, Color.LightGray);
            spriteBatch.DrawString(Japanese, GameMessage, new Vector2(MessageArea.X + 5, MessageArea.Y + 5), Color.Black);


            // START_GAME shows the banner during the pause before the handshake.
            if (udpNetwork.Request == START_GAME)
            {
                spriteBatch.DrawString(ArialBlack72, "Game Start", new Vector2(198, 98), Color.Black);
                spriteBatch.DrawString(ArialBlack72, "Game Start", new Vector2(200, 100), Color.Yellow);
            }
            // A base hit overrides the disconnect message.
            if (BaseExp)
            {
                if (Win) 
                {
                    spriteBatch.DrawString(ArialBlack72, "You Win", new Vector2(298, 98), Color.Black);
                    spriteBatch.DrawString(ArialBlack72, "You Win", new Vector2(300, 100), Color.Yellow);
                }
                else
                {
                    spriteBatch.DrawString(ArialBlack72, "You Lose", new Vector2(248, 98), Color.Black);
                    spriteBatch.DrawString(ArialBlack72, "You Lose", new Vector2(250, 100), Color.Red);
                }
            }
            else if (DisConMsg)
            {
                spriteBatch.DrawString(ArialBlack72, "Network Disconnected", new Vector2(50, 98), Color.Black);
                spriteBatch.DrawString(ArialBlack72, "Network Disconnected", new Vector2(52, 100), Color.Yellow);
            }
            // Debug overlay, toggled by a click in the top-left corner.
            if (dbg)
            {
                spriteBatch.DrawString(ArialBlack16, "Req=" + udpNetwork.Request, new Vector2(100,100), Color.Black);
                spriteBatch.DrawString(ArialBlack16, "GameNow=" + GameNow, new Vector2(100,110), Color.Black);
                spriteBatch.DrawString(ArialBlack16, "Parent=" + udpNetwork.GParent, new Vector2(100,120), Color.Black);
                spriteBatch.DrawString(ArialBlack16, "WindR=" + udpNetwork.windReady, new Vector2(100,140), Color.Black);
                spriteBatch.DrawString(ArialBlack16, "WindS=" + udpNetwork.windSend, new Vector2(100,150), Color.Black);
            }
        }
        #endregion
    }
}
