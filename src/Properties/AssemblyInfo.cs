// The tests reach the game's internal classes (the relay client, the P2P test's network) directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Game.Tests")]
