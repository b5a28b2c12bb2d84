/*
 * Keeps one shared cursor session alive over a local network and relays each machine's mouse
 * position to all members. While no session exists and connecting is wanted, Update starts an
 * asynchronous search every 240 updates. The EndFind callback joins the first session it finds or
 * falls through to BeginCreate. Once a session exists, Update sends the mouse position each frame,
 * reads incoming positions into the Player tag that GamerJoined attaches to each gamer, and tears
 * the session down 240 updates after a disconnect request. The session and result fields are
 * written from the async callbacks as well as from Update.
 */
using System;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using System.IO;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace Mice
{
    public class Community : DrawableGameComponent
    {
	    /// <summary>
	    /// Caps how many packets are read per local gamer in one Update, so a backlog drains over
	    /// several frames.
	    /// </summary>
	    private const int MaximumCatchupFrames = 10;
	    private volatile NetworkSession session;
	    private volatile IAsyncResult result;
	    /// <summary>
	    /// Update counter shared by the find-retry delay and the disconnect delay.
	    /// </summary>
	    private int wait;
	    private string state = string.Empty;
	    /// <summary>
	    /// Starts true, so the component tries to connect without any key press.
	    /// </summary>
	    private bool requestOnline = true;

	    public Community(Game game)
            : base(game)
	    {
	    }

	    public string State
	    {
		    get { return state; }
		    set { state = value; }
	    }

	    public void Connect()
	    {
		    requestOnline = true;
	    }

	    public void Disconnect()
	    {
		    requestOnline = false;
	    }

	    private void BeginFind()
	    {
		    // The result check stops a second search or create from starting while one is still
		    // pending.
		    if (Gamer.SignedInGamers.Count > 0 && result == null)
		    {
			    NetworkSessionProperties properties = new NetworkSessionProperties();
			    result = NetworkSession.BeginFind(NetworkSessionType.SystemLink, 4, properties, EndFind, null);
			    state = "Session Finding";
		    }
		    else
		    {
			    result = null;
		    }
	    }

	    public NetworkSession Session
	    {
		    get { return session; }
		    // Moves the GamerJoined handler from the old session to the new one, so only the
		    // current session's gamers get Player tags.
		    set
		    {
			    if (session != null)
			    {
				    session.GamerJoined -= GamerJoined;
			    }
			    session = value;
			    if (session != null)
			    {
				    session.GamerJoined += GamerJoined;
			    }
		    }
	    }

	    private void EndFind(IAsyncResult result)
	    {
		    try
		    {
			    using (AvailableNetworkSessionCollection sessions = NetworkSession.EndFind(result))
			    {
				    this.result = null;
				    if (sessions.Count > 0)
				    {
					    Session = NetworkSession.Join(sessions[0]);
					    state = "Session Join";
				    }
				    else
				    {
					    // result was cleared just above, so the pending-operation guard in
					    // BeginCreate lets the create start.
					    BeginCreate();
				    }			
			    }
		    }
		    catch (Exception e)
		    {
			    state = e.Message;
			    this.result = null;
		    }
	    }

	    private void BeginCreate()
	    {
		    if (Gamer.SignedInGamers.Count > 0 && result == null)
		    {
			    // Allows up to 2 local gamers and 4 gamers in all, with 1 private slot.
			    result = NetworkSession.BeginCreate(NetworkSessionType.SystemLink, 2, 4, 1, new NetworkSessionProperties(), EndCreate, null);
			    state = "Session Creating";
		    }
	    }

	    private void EndCreate(IAsyncResult result)
	    {
		    try
		    {
			    Session = NetworkSession.EndCreate(result);
			    session.AllowJoinInProgress = true;
			    state = "Session Created";
			    this.result = null;
		    }
		    catch (Exception e)
		    {
			    state = e.Message;
			    this.result = null;
		    }
	    }

        public override void Update(GameTime gameTime)
        {
		    if (Session == null)
		    {
			    wait++;
                if (wait >= 240 && requestOnline)
                {
				    BeginFind();
				    wait = 0;
			    }
		    }
		    else
		    {
			    session.Update();
			    MouseState mouse = Mouse.GetState();
			    MemoryStream stream = new MemoryStream();
			    BinaryWriter writer = new BinaryWriter(stream);
                // The packet is a one-byte Note tag followed by X and Y as Int32s, 9 bytes in all,
                // which is the layout Player.Apply reads.
                writer.Write((byte)Note.Move);
			    writer.Write(mouse.X);
			    writer.Write(mouse.Y);
			    foreach (LocalNetworkGamer gamer in session.LocalGamers)
			    {
				    PacketWriter packetWriter = new PacketWriter();
				    packetWriter.Write(stream.GetBuffer(), 0, (int)stream.Length);
				    gamer.SendData(packetWriter, SendDataOptions.InOrder);
			    }

			    PacketReader packetReader = new PacketReader();
			    foreach (LocalNetworkGamer gamer in session.LocalGamers)
			    {
				    for (int n = 0; n < MaximumCatchupFrames; ++n)
				    {
					    if (gamer.IsDataAvailable)
					    {
						    NetworkGamer sender;
						    gamer.ReceiveData(packetReader, out sender);
						    // Tags come from GamerJoined, so a sender that has no Player tag is
						    // skipped.
						    Player player = sender.Tag as Player;
						    if (player != null)
						    {
							    player.Apply(packetReader);
						    }
					    }
				    }
			    }
			    wait++;
			    if (wait >= 240 && !requestOnline)
			    {
				    session.Dispose();
                    session = null;
				    wait = 0;
			    }
            }
            base.Update(gameTime);
        }

        private void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
		    e.Gamer.Tag = new Player();
        }
    }
}
