/*
 * Adapts Request to the Job API. Request resolves with any Response received, including error
 * statuses marked unsuccessful, and rejects only with the exception from a failed send.
 * RequestJson goes on to decode a JSON body.
 */
using System;
using System.Text;

using UnityEngine;

using Quatevik.Async;
using Quatevik.SmallJson;

namespace Quatevik.HTTP {

	public static class RequestJob {

		public static Job<Response> Request(RequestData data) {
			return new Job<Response>((resolve ,reject) => {
				var jr = new Request(data);
				jr.OnDone = (Response response, Exception error) => {
					// This callback runs on the request's worker thread, so jobs chained on this
					// one settle there too.
					if (response != null) {
						resolve(response);
					} else {
						reject(error);
					}
				};
				jr.Send();
			});
		}

		public static Job<JsonObject> RequestJson(RequestData data) {
			return Request(data).Then<JsonObject>((resp) => {
				// Only the media type is compared, so parameters such as "application/json;
				// charset=utf-8" are accepted.
				if (resp.ContentType != null && resp.ContentType.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase)) {
					return JsonBase.Decode<JsonObject>(Encoding.UTF8.GetString(resp.GetData()), true);
				} else {
					// Throwing inside Then rejects the returned job with this exception.
					throw new ArgumentException("Expected json content, got "+resp.ContentType);
				}
			}); 
		}

	}

}
