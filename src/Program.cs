namespace Mice
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Disposing the game after Run returns releases the graphics device and content.
            using (CommunityGame game = new CommunityGame())
            {
                game.Run();
            }
        }
    }
}
