/*
 * Describes an HTTP request as plain data (method, URI, content type, user agent and body bytes).
 * It provides builders for GET requests with a query string, url-encoded POST forms, and
 * multipart/form-data POSTs with files. AppendUrlData escapes key-value pairs with
 * Uri.EscapeDataString. BuildPostData assembles the multipart body into a byte array whose
 * boundary matches the one placed in the content type.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

using UnityEngine;

namespace Quatevik.HTTP {

	public struct PostFileData {
		public string filename;
		public string mimetype;
		public byte[] data;
		public PostFileData(string filename, string mimetype, byte[] data) {
			this.filename = filename;
			this.mimetype = mimetype;
			this.data = data;
		}
	}

	public struct RequestData {
		public string method;
		public string uri;
		public string contentType;
		public string agent;
		public byte[] body;

		public static string AppendQueryString(string url, Dictionary<string, string> vars) {
			if (vars != null && vars.Count > 0) {
				StringBuilder sb = new StringBuilder();
				sb.Append(url);
				if (!url.Contains("?")) {
					sb.Append('?');
				} else {
					sb.Append('&');
				}
				return AppendUrlData(vars, sb);
			}
			return url;
		}

		public static RequestData MakeGetRequest(string uri, Dictionary<string, string> queryVars = null) {
			RequestData data = new RequestData();
			data.method = "GET";
			data.uri = AppendQueryString(uri, queryVars);
			return data;
		}

		public static RequestData MakePostRequest(string uri, Dictionary<string, string> postVars) {
			RequestData data = new RequestData();
			data.uri = uri;
			data.method = "POST";
			// Without variables, the request has no body and no content type.
			if (postVars != null && postVars.Count > 0) {
				data.contentType = "application/x-www-form-urlencoded";
				data.body = Encoding.UTF8.GetBytes(AppendUrlData(postVars));
			}
			return data;
		}

		public static RequestData MakePostRequest(string uri, Dictionary<string, string> postVars, Dictionary<string, PostFileData> files) {
			RequestData data = new RequestData();
			data.uri = uri;
			data.method = "POST";
			// A hex tick suffix makes the boundary vary from call to call; the same string goes
			// into both the header and the body.
			string boundary = "---------------------------ludohttp" + DateTime.Now.Ticks.ToString ("x");
			data.contentType = "multipart/form-data; boundary=" + boundary;
			data.body = BuildPostData(boundary, postVars, files);
			return data;
		}

		/// <summary>
		/// Entries with an empty key are logged and left out. An empty value writes the key alone,
		/// so {a: "1", b: ""} gives "a=1&amp;b". When a builder is passed in, the pairs are
		/// appended after its contents and the whole string is returned.
		/// </summary>
		static string AppendUrlData(Dictionary<string, string> vars, StringBuilder builder = null) {
			if (builder == null) builder = new StringBuilder();
			bool first = true;
			foreach (var kvp in vars) {
				if (!first) builder.Append('&');
				if (!string.IsNullOrEmpty(kvp.Key)) {
					first = false;
					if (!string.IsNullOrEmpty(kvp.Value)) {
						builder.Append(Uri.EscapeDataString(kvp.Key) + "=" + Uri.EscapeDataString(kvp.Value));
					} else {
						builder.Append(Uri.EscapeDataString(kvp.Key));
					}
				} else {
					Debug.LogError("Empty url key");
				}
			}
			return builder.ToString();
		}

		const string formDataFormat = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
		static readonly string rn = "\r\n";

		const string fileDataFormat = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

		static byte[] BuildPostData(string boundary, Dictionary<string, string> postVars, Dictionary<string, PostFileData> files) {
			using (MemoryStream sendData = new MemoryStream()) {
				// Every part is preceded by CRLF, two dashes, the boundary and CRLF, so the body
				// starts with a CRLF before the first delimiter.
				var boundaryBytes = System.Text.Encoding.ASCII.GetBytes(rn + "--" + boundary + rn);
				if (postVars != null && postVars.Count > 0) {
					foreach (var kvp in postVars) {
						sendData.Write(boundaryBytes, 0, boundaryBytes.Length);
						var formItem = string.Format(formDataFormat, kvp.Key, kvp.Value);
						var formItemBytes = System.Text.Encoding.UTF8.GetBytes(formItem);
						sendData.Write(formItemBytes, 0, formItemBytes.Length);
					}
					// When files follow, one delimiter is written here and the file loop skips its
					// own for the first file; otherwise the closing delimiter, with its trailing
					// dashes, ends the body.
					if (files != null && files.Count > 0) {
						sendData.Write(boundaryBytes, 0, boundaryBytes.Length);
					} else {
						var closingBytes = System.Text.Encoding.ASCII.GetBytes(rn + "--" + boundary + "--" + rn);
						sendData.Write(closingBytes, 0, closingBytes.Length);
					}
				}

				if (files != null && files.Count > 0) {
					var middleBoundaryBytes = System.Text.Encoding.ASCII.GetBytes(rn + "--" + boundary + rn);
					bool first = true;
					foreach (var kvp in files) {
						// sendData.Length is zero only when no form fields were written, in which
						// case the first file needs its own opening delimiter.
						if (!first || sendData.Length == 0) sendData.Write(middleBoundaryBytes, 0, middleBoundaryBytes.Length);
						first = false;
						var fd = kvp.Value;
						var file = string.Format(fileDataFormat, kvp.Key, fd.filename, fd.mimetype);
						var fileBytes = System.Text.Encoding.UTF8.GetBytes(file);
						sendData.Write(fileBytes, 0, fileBytes.Length);
						sendData.Write(fd.data, 0, fd.data.Length);
					}
					var endBoundaryBytes = System.Text.Encoding.ASCII.GetBytes(rn + "--" + boundary + "--" + rn);
					sendData.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
				}

				// With no fields and no files the result is empty, and Request then sends no body.
				return sendData.ToArray();
			}
		}
	}

}
