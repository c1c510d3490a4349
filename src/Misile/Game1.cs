/*
 * Sets up an 800 by 640 window with a visible mouse, then on load creates the sprite batch, the
 * image manager, the XACT audio engine with its wave and sound banks, and a Stage that receives
 * the services, images and sound bank. Each frame, Update calls stage.UpdatePre and then
 * stage.Update before the audio engine runs. Draw clears the screen and lets the stage draw
 * between one Begin and End of the sprite batch. On exit, stage.Closing runs before the base
 * handling, and unloading deletes every image.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Misile
{
    /// <summary>
    /// ゲームのメインクラス
    /// </summary>
    class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        ImageManager im;
        AudioEngine audioEngine;
        WaveBank waveBank;
        SoundBank soundBank;
        Stage stage;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 800;    // 50マス * 16
            graphics.PreferredBackBufferHeight = 640;   // 38マス * 16 + ボタン列
            IsMouseVisible = true;                      // マウスで遊ぶ
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            im = new ImageManager(GraphicsDevice);
            // 効果音
            audioEngine = new AudioEngine(@"Content\Audio\Misile.xgs");
            // The wave bank is never read again, but the sound bank's cues take their wave data
            // from it, so it is kept in a field.
            waveBank = new WaveBank(audioEngine, @"Content\Audio\Misile.xwb");
            soundBank = new SoundBank(audioEngine, @"Content\Audio\Misile.xsb");
            // The Stage is built last because it needs the image manager and sound bank made
            // above.
            stage = new Stage(Services, im, soundBank);
        }

        protected override void UnloadContent()
        {
            im.DeleteAll();
        }

        protected override void Update(GameTime gameTime)
        {
            stage.UpdatePre(gameTime);
            stage.Update(gameTime);
            // XACT needs an engine update every frame for cues started by the stage to play and
            // finish.
            audioEngine.Update();
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);
            spriteBatch.Begin();
            // The stage draws into a batch that is already begun, so it draws with the state set
            // by this Begin.
            stage.Draw(gameTime, spriteBatch, im);
            spriteBatch.End();
            base.Draw(gameTime);
        }

        //   ウィンドウが閉じるときに通信ポートを解放
        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            stage.Closing();
            base.OnExiting(sender, args);
        }
    }
}
