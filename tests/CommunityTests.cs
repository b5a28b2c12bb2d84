/*
 * Drives Community components by hand, outside the game loop. The tests check that a community
 * starts without a session, that of two communities on one game the first creates the session and
 * the second joins it, that both see two gamers placed at the mouse, and that a leaving guest
 * leaves the host alone with its local gamer. Other cases cover a taken host port and no signed-in
 * gamer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

// Each test makes a game window, and the session test binds the host port: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mice.Tests
{
    public class CommunityTests
    {
        /// <summary>
        /// Updates the communities as the game does, every 10 ms, until done holds or 10 seconds pass.
        /// </summary>
        private static void UpdateUntil(Func<bool> done, params Community[] communities)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                foreach (Community community in communities)
                {
                    community.Update(new GameTime());
                }
                Thread.Sleep(10);
            }
            // Checked again after the loop so that running out the 10 seconds fails the test
            // instead of returning quietly.
            Assert.True(done());
        }

        [Fact]
        public void GameStartsOffline()
        {
            using (CommunityGame game = new CommunityGame())
            {
                game.RunOneFrame();
                Assert.Null(game.Components.OfType<Community>().Single().Session);
                Assert.True(game.IsMouseVisible);
            }
        }

        [Fact]
        public void SecondCommunityJoinsTheFirstAndLeaves()
        {
            using (CommunityGame game = new CommunityGame())
            {
                game.RunOneFrame();
                Community host = new Community(game);
                Community guest = new Community(game);
                try
                {
                    // The guest is not updated yet, so the host has its session before the guest
                    // starts.
                    UpdateUntil(() => host.Session != null, host);
                    Assert.Equal("Session Created", host.State);
                    Assert.True(host.Session.IsHost);

                    // The host must keep updating, because only its Update takes in the guest's
                    // Find and Join and sends back Found and the gamer list.
                    UpdateUntil(() => guest.Session != null, host, guest);
                    Assert.Equal("Session Join", guest.State);
                    Assert.False(guest.Session.IsHost);

                    // The mouse position is read once. A Tag that is not a Player gives a null
                    // location, which never equals it, so the check waits until both players have
                    // moved.
                    Point mouse = Mouse.GetState().Position;
                    Func<Community, bool> bothMoved = community => community.Session.AllGamers.Count() == 2
                        && community.Session.AllGamers.All(gamer => (gamer.Tag as Player)?.Location == mouse);
                    UpdateUntil(() => bothMoved(host) && bothMoved(guest), host, guest);

                    guest.Disconnect();
                    UpdateUntil(() => guest.Session == null && host.Session.AllGamers.Count() == 1, host, guest);
                    Assert.IsType<LocalNetworkGamer>(host.Session.AllGamers.Single());
                }
                finally
                {
                    // Frees the host port even after a failed assertion, because a later test
                    // binds it again.
                    host.Session?.Dispose();
                }
            }
        }

        [Fact]
        public void FailedCreateShowsItsMessage()
        {
            using (CommunityGame game = new CommunityGame())
            using (Socket taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                game.RunOneFrame();
                taken.Bind(new IPEndPoint(IPAddress.Loopback, 3074));
                Community community = new Community(game);
                UpdateUntil(() => community.State.Contains("in use"), community);
                Assert.Null(community.Session);
            }
        }

        [Fact]
        public void NoFindWithoutSignedInGamer()
        {
            using (CommunityGame game = new CommunityGame())
            {
                // SignedInGamers is static and outlives each game, so earlier tests may have
                // filled it. It is cleared here, and no frame is run.
                Gamer.SignedInGamers.Clear();
                Community community = new Community(game);
                for (int frame = 0; frame < 240; frame++)
                {
                    community.Update(new GameTime());
                }
                Assert.Equal(string.Empty, community.State);
            }
        }
    }
}
