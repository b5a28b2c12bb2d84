/*
 * Draws the status text and one cursor per networked gamer on top of the game. Every frame it
 * reads the Community's current session and state text. It lists each gamer's round-trip time and
 * draws the mouse texture, with the gamertag above it, at that gamer's Player position.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;

namespace Mice
{
    public class CommunityView : DrawableGameComponent
    {
        private string actionText = string.Empty;
	    private SpriteFont font;
	    private SpriteBatch spriteBatch;
		private readonly Community community;
	    private Texture2D texture;

	    public CommunityView(Game game, Community community)
            : base(game)
	    {
		    // Only a reference to the Community is kept. The session is fetched again on each Draw
		    // because it can change between frames.
		    this.community = community;
	    }

	    protected override void LoadContent()
	    {
		    spriteBatch = new SpriteBatch(GraphicsDevice);
            font = Game.Content.Load<SpriteFont>("font/default");
            texture = Game.Content.Load<Texture2D>("texture/mouse");
		    base.LoadContent();
	    }

        public string ActionText
        {
            get { return actionText; }
            set { actionText = value; }
        }

	    public override void Draw(GameTime gameTime)
	    {
		    // The session is read into a local once, so it cannot turn null partway through the
		    // draw when the Community drops it.
		    NetworkSession session = community.Session;
		    spriteBatch.Begin();
            spriteBatch.DrawString(font, ActionText, new Vector2(32, 0), Color.Orange);
            spriteBatch.DrawString(font, community.State, new Vector2(32, 32), Color.Red);
			if (session != null)
			{
				spriteBatch.DrawString(font, string.Format("Host:{0}", session.IsHost), new Vector2(32, 64), Color.Red);

                int nGamer = 0;
				foreach (NetworkGamer gamer in session.AllGamers)
				{
					// Rows start at y=96 and step 32 pixels, so the third gamer (nGamer=2) is
					// drawn at y=160.
					spriteBatch.DrawString(font, string.Format("Gamer:{0} RoundTripTime:{1}", gamer, gamer.RoundtripTime), new Vector2(32, 96 + 32 * nGamer), Color.White);
				    Player tag = gamer.Tag as Player;
                    if (tag != null)
                    {
                        // The texture is centred on the position by subtracting half its width and
                        // height.
                        spriteBatch.Draw(
                            texture, 
                            tag.Position - new Vector2(texture.Width * 0.5f, texture.Height * 0.5f), 
                            Color.White);
                        // Centres the name horizontally and puts it just above the sprite. For
                        // example, at position (200,200) with a 100x20 name and a 32-pixel-tall
                        // texture, the name is drawn at (150,164).
                        Vector2 namePosition = 
                            tag.Position 
                            + font.MeasureString(gamer.Gamertag) * new Vector2(-0.5f, -1.0f)
                            - new Vector2(0.0f, texture.Height * 0.5f);
                        spriteBatch.DrawString(font, gamer.Gamertag, namePosition, Color.White);
                    }
					nGamer++;
				}
			}
			else
			{
				spriteBatch.DrawString(font, "No Session", new Vector2(32,64), Color.Red);
			}
		    spriteBatch.End();
		    base.Draw(gameTime);
	    }
    }
}
