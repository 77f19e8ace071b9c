/*
 * Wraps a job with Resolve and Reject methods that outside code can call, and adapts either kind
 * of tag to untyped object and exception callbacks.
 */
using System;

namespace Quatevik.Async {

	public class JobTag {
		IResponder resp;
		public JobTag() {
			// The Job constructor runs this callback synchronously, so resp is set before the
			// JobTag constructor returns.
			Job = new Job(resp => {
				this.resp = resp;
			});
		}
		public void Resolve() { resp.Resolve(); }
		public void Reject(Exception error) { resp.Reject(error); }

		public Job Job { get; private set; }
	}

	public class JobTag<T> {
		IResponder<T> resp;
		public JobTag() {
			Job = new Job<T>(resp => {
				this.resp = resp;
			});
		}
		public void Resolve(T value) { resp.Resolve(value); }
		public void Reject(Exception error) { resp.Reject(error); }

		public Job<T> Job { get; private set; }
	}

	public class ErasingJobTag {
		Action<object> resolve;
		Action<Exception> reject;
		public ErasingJobTag(Action<object> resolve, Action<Exception> reject) {
			this.resolve = resolve;
			this.reject = reject;
		}
		public void Resolve(object value) {
			resolve(value);
		}
		public void Reject(Exception e) {
			reject(e);
		}

		public static ErasingJobTag Make(JobTag tag) {
			// The object value is ignored, because an untyped job resolves without a value.
			return new ErasingJobTag(_ => tag.Resolve(), tag.Reject);
		}

		public static ErasingJobTag Make<T>(JobTag<T> tag) {
			// The object is cast to T only when Resolve is called, so a value of another type
			// throws at that point.
			return new ErasingJobTag(o => tag.Resolve((T)o), tag.Reject);
		}
	}

}
