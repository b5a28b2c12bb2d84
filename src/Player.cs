/*
 * Holds a gamer's last received cursor location and decodes incoming packets into it. A packet
 * starts with a one-byte Note tag, and a Move note carries X then Y as Int32s.
 */
using Microsoft.Xna.Framework;
using System.IO;

namespace Mice
{
    public enum Note : byte
    {
	    None = 0,
	    Move = 1
    }

    public class Player
    {
	    Point location;
	    public Point Location
	    {
		    get { return location; }
	    }
        
	    public Vector2 Position 
	    {
		    get { return new Vector2(location.X, location.Y); }
	    }

        public void Apply(Stream stream)
	    {
		    // Rewinds so the whole buffer is decoded. Disposing the reader also closes the stream.
		    stream.Position = 0;
            using (BinaryReader reader = new BinaryReader(stream))
            {
                Apply(reader);
            }
	    }

	    public void Apply(BinaryReader reader)
	    {
		    Note note = (Note)reader.ReadByte();
		    // Notes other than Move read nothing further and leave the location unchanged.
		    switch (note)
		    {
                case Note.Move:
		            {
			            location.X = reader.ReadInt32();
			            location.Y = reader.ReadInt32();
			            break;
		            }
		    }
	    }
    }
}
