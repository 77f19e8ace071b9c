/*
 * Sends one HTTP request through HttpWebRequest on a thread-pool thread and reports the outcome
 * through the OnDone callback and the Done, GetResponse and TryGetResponse accessors. The
 * constructor creates the request and writes any body, Send starts the work at most once, and
 * DoSend stores either a Response or an exception before calling OnDone. A server reply with an
 * error status still produces a Response marked unsuccessful; only failures with no reply are kept
 * as exceptions.
 */
using System.Net;
using System.IO;
using System.Text;
using System;

using UnityEngine;

using Quatevik.SmallJson;

namespace Quatevik.HTTP {
	public class Request {

		private HttpWebRequest request;

		private bool sent;

		private Response response;

		private Exception sysExcept;

		public OnDoneFunc OnDone;
		public delegate void OnDoneFunc(Response response, Exception error);

		/// <summary>
		/// The body is written during construction, so the request stream is opened before Send is
		/// called.
		/// </summary>
		public Request(RequestData data) {
			request = (HttpWebRequest)WebRequest.Create(data.uri);
			request.Method = data.method;
			if (!string.IsNullOrEmpty(data.agent)) {
				request.UserAgent = data.agent;
			}
			if (!string.IsNullOrEmpty(data.contentType)) {
				request.ContentType = data.contentType;
			}
			if (data.body != null && data.body.Length > 0) {
				request.ContentLength = data.body.Length;
				using (Stream stream = request.GetRequestStream()) {
					stream.Write(data.body, 0, data.body.Length);
					stream.Flush();
				}
			}
		}

		public void Send() {
			// Repeated calls are ignored, so the request is sent at most once.
			if (sent) return;
			sent = true;

			Action act = () => {
				DoSend();
			};
			// Runs DoSend on a thread-pool thread, so OnDone fires on that worker thread, not on
			// Unity's main thread.
			System.Threading.Tasks.Task.Run(act);
		}

		public bool Done { get { return response != null || sysExcept != null; } }

		public Response GetResponse() {
			// Rethrows the stored failure; returns null while the request is still running.
			if (sysExcept != null) throw sysExcept;
			return response;
		}

		public bool TryGetResponse(out Response resp) {
			resp = response;
			return resp != null;
		}

		static Response MakeResponse(HttpWebResponse resp, bool success) {
			return new Response(success, resp);
		}

		void SendOnDone(Response response, Exception error) {
			if (OnDone != null) OnDone(response, error);
		}

		void DoSend() {
			try {
				using (var resp = request.GetResponse() as HttpWebResponse) {
					using (var stream = resp.GetResponseStream()) {
						response = MakeResponse(resp, true);
					}
					resp.Close();
				}
			} catch (WebException e) {
				using (var resp = e.Response as HttpWebResponse) {
					if (resp != null) {
						using (var stream = resp.GetResponseStream()) {
							response = MakeResponse(resp, false);
						}
						resp.Close();

						Debug.LogWarning(response.StatusCode + " " + request.Method + ": " + request.RequestUri + "\n" + Encoding.UTF8.GetString(response.GetData()));
					} else {
						sysExcept = e;
					}
				}
			} catch (Exception e2) {
				sysExcept = e2;
			}

			// Called on the worker thread with the stored response and exception.
			SendOnDone(response, sysExcept);
		}
	}

}
