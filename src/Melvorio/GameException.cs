/*
 * Exception that carries a GameRunner error mode and uses the mode's name as its message.
 */
using System;

namespace Melvorio {
	public class GameException : Exception {
		public GameRunner.ErrorMode Error {get; private set;}

		public GameException(GameRunner.ErrorMode error) : base(error.ToString()) {
			Error = error;
		}
	}
}
