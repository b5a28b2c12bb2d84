// Stand-in for Microsoft.Xna.Framework.GamerServices, the sign-in service, which is not rebuilt here:
// GamerServicesComponent signs in one local gamer, whose gamertag is the environment variable GAMERTAG, else the
// user's name. It holds only the members that the game and the Net replacement call.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class Gamer
    {
        protected Gamer(string gamertag)
        {
            Gamertag = gamertag;
        }

        public static List<SignedInGamer> SignedInGamers { get; } = new List<SignedInGamer>();

        public string Gamertag { get; }

        public object Tag { get; set; }

        public override string ToString()
        {
            return Gamertag;
        }
    }

    public class SignedInGamer : Gamer
    {
        internal SignedInGamer(string gamertag)
            : base(gamertag)
        {
        }
    }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            if (Gamer.SignedInGamers.Count == 0)
            {
                Gamer.SignedInGamers.Add(new SignedInGamer(Environment.GetEnvironmentVariable("GAMERTAG") ?? Environment.UserName));
            }
            base.Initialize();
        }
    }
}
