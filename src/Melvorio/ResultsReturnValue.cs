/*
 * Struct that wraps a single ResultsReturnMode value.
 */
namespace Melvorio {
	public struct ResultsReturnValue {
		public ResultsReturnMode mode;

		public ResultsReturnValue(ResultsReturnMode mode) {
			this.mode = mode;
		}
	}
}
