/*
 * Hosts the networking and view components at a fixed step of 100 ms per update and maps keys to
 * connect requests. F1 asks the Community to disconnect and F2 asks it to connect. The system
 * mouse cursor is hidden while a session exists, because the view then draws its own cursor
 * sprite.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace Mice
{
    /// <summary>
    /// This is the main type for your game.
    /// </summary>
    public class CommunityGame : Game
    {
        private readonly GraphicsDeviceManager graphics;
        private readonly Community community;
        private readonly CommunityView communityView;

        public CommunityGame()
        {
            TargetElapsedTime = TimeSpan.FromMilliseconds(100);
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            // Gamer services must be running for the signed-in gamer check and session calls that
            // Community makes.
            Components.Add(new GamerServicesComponent(this));

            Components.Add(community = new Community(this));
            Components.Add(communityView = new CommunityView(this, community));
            communityView.ActionText = "Last Action: None / [F1] Disconnect, [F2] Connect";
        }

        protected override void Update(GameTime gameTime)
        {
            KeyboardState keyboard = Keyboard.GetState();
            // Both checks fire on every update while a key is held. If F1 and F2 are both down,
            // the F2 branch runs last, so connect wins.
            if (keyboard.IsKeyDown(Keys.F1))
            {
                communityView.ActionText = "Last Action: Disconnect";
                community.Disconnect();
            }
            if (keyboard.IsKeyDown(Keys.F2))
            {
                communityView.ActionText = "Last Action: Connect";
                community.Connect();
            }
            IsMouseVisible = community.Session == null;
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // Clears to green. base.Draw then draws the components, including CommunityView.
            GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Green, 1, 0);
            base.Draw(gameTime);
        }
    }
}
