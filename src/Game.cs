/*
 * Runs a small XNA arcade loop in which the player steers Santa around a yellow roof square
 * centred in the window, picking up beer cans. Each can raises the score and makes Santa drift
 * randomly further on every 20 ms step. Update reads keys through Santa.update, checks beer pickup
 * and the roof bounds, and applies the jitter. Once the score passes 5, it switches the music from
 * a fade track to a second looping song and starts cycling random colours. Draw shows either the
 * roof, beer and score or the death message, followed by Santa in both cases. Beer placement and
 * collision are static helpers that read the Game's static board geometry.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Dronken_Kerstman
{
    public class Game : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// With the 640 default, the board is 480x480 at offset (80, 80), three quarters of the
        /// window and centred. Beer.newPos reads these statics, so changing them moves where beer
        /// and Santa can respawn.
        /// </summary>
        public static int screenWidth = 640;
        public static int screenHeight = screenWidth;
        public static int boardWidth = (screenWidth / 4) * 3;
        public static int boardHeight = (screenHeight / 4) * 3;
        public static int boardX = (screenWidth / 2) - (boardWidth / 2);
        public static int boardY = (screenHeight / 2) - (boardHeight / 2);

        /// <summary>
        /// Milliseconds between drunken jitter steps in Update. Santa has its own animation tick
        /// with the same name.
        /// </summary>
        public static int tick = 20;
        public static bool fullscreen = false;
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        /// <summary>
        /// Replaced by a freshly seeded instance on every call to random.
        /// </summary>
        Random ran = new Random(Guid.NewGuid().GetHashCode());

        SpriteFont font;

        /// <summary>
        /// Count of beers picked up. It is both the score and the jitter range, since random
        /// returns values whose magnitude is below drunk.
        /// </summary>
        public int drunk = 0;
        public bool dead = false;

        public Sprite roof = new Sprite();
        public Santa santa = new Santa();

        /// <summary>
        /// trippy tints the roof. Once allowTrippy is set, it also becomes the next frame's
        /// background, so the background shows the roof colour from one frame earlier.
        /// </summary>
        public Color trippy = Color.White;
        public Color back = Color.CornflowerBlue;
        /// <summary>
        /// Milliseconds accumulated toward the next jitter step.
        /// </summary>
        public float loop = 0f;

        public Beer beer;

        public Song s1;
        public Song s2;
        public Song fade;

        /// <summary>
        /// Music state for the drunk phase: doneCheck marks the fade track as started, playing
        /// means it is expected to still be running, and allowTrippy is set once the second song
        /// takes over.
        /// </summary>
        bool doneCheck = false;
        bool playing = false;
        bool allowTrippy = false;

        public Game()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
        }
        protected override void Initialize()
        {
            graphics.PreferredBackBufferWidth = screenWidth;
            graphics.PreferredBackBufferHeight = screenHeight;
            graphics.IsFullScreen = fullscreen;
            graphics.ApplyChanges();
            base.Initialize();
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            roof.tex = emptyTex(GraphicsDevice, boardWidth, boardHeight, Color.Yellow);
            roof.pos = new Vector2(boardX, boardY);

            santa.tex = Content.Load<Texture2D>("santa");
            santa.pos = new Vector2(screenWidth / 2 - santa.tex.Width / 2, screenHeight / 2 - santa.tex.Width / 2);

            beer = new Beer(Content.Load<Texture2D>("can"));

            font = Content.Load<SpriteFont>("font");

            s1 = Content.Load<Song>("m\\1");
            s2 = Content.Load<Song>("m\\2");
            fade = Content.Load<Song>("m\\fade");

            MediaPlayer.Play(s1);
            MediaPlayer.IsRepeating = true;

        }

        protected override void UnloadContent()
        {

        }

        protected override void Update(GameTime gameTime)
        {
            // Input is handled even after death, so the arrow keys still move Santa on the death
            // screen and Escape still exits.
            santa.update(gameTime);
            if (!dead)
            {
                if (Beer.intersects(beer, santa))
                {
                    drunk++;
                    beer.pos = Beer.newPos(beer.tex.Width, beer.tex.Height);
                }
                // Dead only once Santa's whole rectangle lies outside the roof; partial overhang
                // still counts as on the roof. Santa's width is taken as one frame, a third of the
                // sheet, as drawn.
                if (santa.pos.X > roof.pos.X + roof.tex.Width || santa.pos.X + santa.tex.Width / 3 < roof.pos.X || santa.pos.Y > roof.pos.Y + roof.tex.Height || santa.pos.Y + santa.tex.Height < roof.pos.Y)
                {
                    dead = true;
                }
                // Resetting loop to 0 drops any overshoot past tick, so jitter steps can land
                // slightly later than every 20 ms.
                loop += gameTime.ElapsedGameTime.Milliseconds;
                if (loop >= tick)
                {
                    // Each axis moves by an integer below drunk in magnitude. With drunk at 0 or
                    // 1, Random.Next(0, drunk) yields 0, so Santa only starts drifting after the
                    // second beer.
                    santa.pos.X += random(0.512);
                    santa.pos.Y += random(0.512);
                    loop = 0;
                }
            } else
            if(drunk > 5)
            {
                // After death with a score above 5, Santa is moved to a fresh random spot on the
                // board every frame.
                santa.pos = Beer.newPos(santa.tex.Width/3, santa.tex.Height);
            }

            if (drunk > 5)
            {
                // The fade track plays once without repeat. When MediaPlayer reports Stopped, the
                // second song starts looping and colour cycling begins.
                if (!doneCheck)
                {
                    MediaPlayer.IsRepeating = false;
                    MediaPlayer.Play(fade);
                    doneCheck = true;
                    playing = true;
                }
                else if (playing && MediaPlayer.State == MediaState.Stopped)
                {
                    playing = false;
                    MediaPlayer.Play(s2);
                    MediaPlayer.IsRepeating = true;
                    allowTrippy = true;
                }
                if (allowTrippy)
                {
                    back = trippy;
                    // Random.Next excludes its upper bound, so 256 gives each channel the full 0
                    // to 255 range.
                    trippy = new Color(ran.Next(0, 256), ran.Next(0, 256), ran.Next(0, 256));
                }
            }
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(back);
            spriteBatch.Begin();
            if (!dead)
            {
                spriteBatch.DrawString(font, "Score: " + drunk, new Vector2(30, 30), Color.White);
                spriteBatch.Draw(roof.tex, roof.pos, trippy);
                beer.draw(spriteBatch);
            }
            else
            {
                spriteBatch.DrawString(font, "You are dead!", new Vector2(screenWidth / 2 - 200, screenHeight / 2 - 65), Color.Lerp(Color.MediumVioletRed, Color.Pink, 0.15f), 0, Vector2.Zero, 3f, SpriteEffects.None, 0);
                spriteBatch.DrawString(font, "Score: " + drunk, new Vector2(screenWidth / 2 - 60, screenHeight / 2), Color.White);
            
            }
            // Drawn last so Santa appears above the roof and beer, and on the death screen as
            // well.
            santa.draw(spriteBatch);
            spriteBatch.End();
            base.Draw(gameTime);
          
        }
        /// <summary>
        /// Builds a solid-colour texture by filling a width*height pixel array; used here for the
        /// roof square.
        /// </summary>
        public static Texture2D emptyTex(GraphicsDevice dev, int width, int height, Color color)
        {
            Texture2D tex = new Texture2D(dev, width, height);
            Color[] data = new Color[width * height];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = color;
            }
            tex.SetData(data);
            return tex;
        }

        /// <summary>
        /// Reseeds ran from its own next value before drawing. Returns a value in [0, drunk-1] when
        /// NextDouble exceeds d, and its negation otherwise. With d = 0.512, the negative branch is
        /// taken slightly more often.
        /// </summary>
        public int random(double d = 0.5)
        {
            ran = new Random(ran.Next(0, 34145560));
            if (ran.NextDouble() > d)
                return ran.Next(0, drunk);
            else
                return -ran.Next(0, drunk);
        }
    }
    /// <summary>
    /// pos is a field, so callers change X and Y in place.
    /// </summary>
    public class Sprite
    {
        public Vector2 pos;
        public Texture2D tex;
        public void draw(SpriteBatch sb)
        {
            sb.Draw(tex, pos, Color.White);
        }
    }
    /// <summary>
    /// The texture is a sheet of three equal frames side by side: frame 0 when idle, and frames 1
    /// and 2 alternating while moving.
    /// </summary>
    public class Santa : Sprite
    {
        SpriteEffects effect;
        public int speed = 2;
        public static int tick = 200;
        public float loop = 0f;
        public bool moves = false;
        public int frame = 0;
        /// <summary>
        /// Up wins over Down and Left over Right when both are held. A vertical and a horizontal
        /// key together still give a diagonal step of speed pixels on each axis. Escape ends the
        /// process directly.
        /// </summary>
        public void update(GameTime gt)
        {
            KeyboardState state = Keyboard.GetState();
            if (state.IsKeyDown(Keys.Escape))
            {
                Environment.Exit(0);
            }
            moves = false;
            if (state.IsKeyDown(Keys.Up))
            {
                pos.Y -= speed;
                moves = true;
            }
            else
            if (state.IsKeyDown(Keys.Down))
            {
                pos.Y += speed;
                moves = true;
            }
            if (state.IsKeyDown(Keys.Left))
            {
                pos.X -= speed;
                moves = true;
                effect = SpriteEffects.None;
            }
            else
            if (state.IsKeyDown(Keys.Right))
            {
                pos.X += speed;
                moves = true;
                effect = SpriteEffects.FlipHorizontally;
            }
            // loop keeps growing while idle, so the first update of a new move switches to frame 1
            // at once if 200 ms have passed.
            loop += gt.ElapsedGameTime.Milliseconds;
            if (moves)
            {
                if (loop >= tick)
                {
                    if (frame == 1)
                    {
                        frame = 2;
                    }
                    else
                    {
                        frame = 1;
                    }
                    loop = 0;
                }
            }
            else
            {
                frame = 0;
            }

        }
        /// <summary>
        /// Hides Sprite.draw rather than overriding it, so the frame crop applies only through a
        /// Santa reference. With a 96 px sheet, frame 2 is the 32 px wide strip starting at x = 64.
        /// </summary>
        public void draw(SpriteBatch sb)
        {
            sb.Draw(tex, pos, new Rectangle(frame * (tex.Width / 3), 0, tex.Width / 3, tex.Height), Color.White, 0f, Vector2.Zero, 1f, effect, 0f);
        }
    }
    public class Beer : Sprite
    {
        public Beer(Texture2D texture)
        {
            tex = texture;
            this.pos = Beer.newPos(tex.Width, tex.Height);
        }

        /// <summary>
        /// Picks a top-left corner so a w by h sprite lies fully inside the board: x is in [boardX,
        /// boardX + boardWidth - w - 1]. For a 32 px can on the default board, x ranges from 80 to
        /// 527. If w exceeds boardWidth, Random.Next throws ArgumentOutOfRangeException.
        /// </summary>
        public static Vector2 newPos(int w, int h)
        {
            Random r = new Random(Guid.NewGuid().GetHashCode());
            int x = Game.boardX + r.Next(0, Game.boardWidth - w);
            int y = Game.boardY + r.Next(0, Game.boardHeight - h);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Axis-aligned overlap test with strict comparisons, so sprites whose edges only touch do
        /// not count. Santa's width is one frame, a third of his sheet.
        /// </summary>
        public static bool intersects(Sprite beer, Santa s)
        {
            return beer.pos.X + beer.tex.Width > s.pos.X && beer.pos.X < s.pos.X + s.tex.Width / 3 && beer.pos.Y + beer.tex.Height > s.pos.Y && beer.pos.Y < s.pos.Y + s.tex.Height;
        }
    }
}
