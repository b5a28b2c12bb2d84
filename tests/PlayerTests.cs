/*
 * Checks that Player.Apply reads a note byte and, only for Move, two ints as the location, and
 * that Apply given a MemoryStream reads it from the start.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace Mice.Tests
{
    public class PlayerTests
    {
        private static MemoryStream Packet(Note note)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)note);
            writer.Write(3);
            writer.Write(4);
            return stream;
        }

        // A Move note reads X then Y; a None note leaves the location unchanged.
        [Theory]
        [InlineData(Note.Move, 3, 4)]
        [InlineData(Note.None, 0, 0)]
        public void ApplyReadsOnlyMoves(Note note, int x, int y)
        {
            MemoryStream stream = Packet(note);
            stream.Position = 0;
            Player player = new Player();
            player.Apply(new BinaryReader(stream));
            Assert.Equal(new Point(x, y), player.Location);
        }

        [Fact]
        public void ApplyStreamRewindsFirst()
        {
            Player player = new Player();
            // The stream is still positioned at its end after writing, so 3,4 comes out only if
            // Apply rewinds it.
            player.Apply(Packet(Note.Move));
            Assert.Equal(new Point(3, 4), player.Location);
        }
    }
}
