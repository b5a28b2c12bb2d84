using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace Mice.Tests
{
    public class PlayerTests
    {
        private static MemoryStream Packet(Note note, int x, int y)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)note);
            writer.Write(x);
            writer.Write(y);
            return stream;
        }

        [Fact]
        public void MoveReadsXThenY()
        {
            Player player = new Player();
            MemoryStream stream = Packet(Note.Move, 3, 4);
            stream.Position = 0;
            player.Apply(new BinaryReader(stream));
            Assert.Equal(new Point(3, 4), player.Location);
        }

        [Fact]
        public void NoneLeavesLocationUnchanged()
        {
            Player player = new Player();
            MemoryStream stream = Packet(Note.None, 5, 6);
            stream.Position = 0;
            player.Apply(new BinaryReader(stream));
            Assert.Equal(Point.Zero, player.Location);
        }

        [Fact]
        public void ApplyStreamRewindsFirst()
        {
            Player player = new Player();
            player.Apply(Packet(Note.Move, 7, 8));
            Assert.Equal(new Point(7, 8), player.Location);
        }
    }
}
