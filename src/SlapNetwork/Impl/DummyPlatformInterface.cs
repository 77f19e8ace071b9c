/*
 * Supplies a platform layer for testing without a real platform. User id, name, token and avatar
 * come from constructor arguments or a local file. The game server address comes from a web info
 * endpoint: GetEndpoint creates a UnityWebRequest through the message pump, checks the response,
 * parses the JSON body and builds a ServerAddress from its data object. Failures reaching the
 * final error callback fall back to the IP, port and key given at construction, and the other
 * queries answer with already-resolved jobs.
 */
using Quatevik;
using Quatevik.Async;
using System;
using System.IO;
using System.Net;
using MiniJSON;
using SlapNetwork;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

namespace SlapNetwork.Impl
{
	/// <summary>
	/// Gets server endpoint information from a web info endpoint
	/// </summary>
	internal class ServerEndpointGetter
	{
		private string infoAddr;
		private IPEndPoint fallback;
		private byte[] fallbackKey;

		/// <summary>
		/// Construct a server endpoint getter with the specified fallback server entry. must provide the correct public key for the fallback server
		/// </summary>
		public ServerEndpointGetter(string infoAddr, string platform, string fallbackIp, int fallbackPort, byte[] fallbackKey)
		{
			// The game and platform query is appended once here, e.g. platform "dummy" gives
			// "<infoAddr>?game=tvgame&plat=dummy".
			this.infoAddr = infoAddr + "?game=tvgame&plat=" + platform;
			// IPAddress.Parse accepts only a numeric address, not a host name, and throws at
			// construction if fallbackIp is not one.
			this.fallback = new IPEndPoint(IPAddress.Parse(fallbackIp), fallbackPort);
			this.fallbackKey = fallbackKey;
		}

		private IEnumerator RunRequest(UnityWebRequest req)
		{
			Debug.Log("Connecting to " + req.url);
			// Yielding the send operation makes the coroutine finish only when the request
			// completes, so the next continuation can read req.result.
			yield return req.SendWebRequest();
		}

		/// <summary>
		/// Returns null for a missing key; a non-string value such as the number 42 is converted to
		/// "42".
		/// </summary>
		private static string GetString(Dictionary<string, object> dict, string key)
		{
			object value;
			if(dict.TryGetValue(key, out value))
			{
				var strval = value as string;
				if(strval != null)
					return strval;
				else
					return Convert.ToString(value);
			}
			else
			{
				return null;
			}
		}

		private static bool GetInt(Dictionary<string, object> dict, string key, out int result)
		{
			object value;
			if(dict.TryGetValue(key, out value))
			{
				if(value is int)
				{
					result = ((int)value);
					return true;
				}
				else
				{
					// Any non-int value goes through Convert.ToInt32, e.g. a long 6060 or the
					// string "6060" both give 6060; a value that cannot convert throws, and a
					// present key always returns true.
					result = Convert.ToInt32(value);
					return true;
				}
			}
			else
			{
				result = 0;
				return false;
			}
		}

		public Job<ServerAddress> GetEndpoint()
		{
			var pump = SlapNetMessagePump.Instance;
			// Shared by the continuations below: set in the first step, read in the second.
			UnityWebRequest req = null;
			return pump
				.PushToUnityThread(infoAddr)
				.Then(addr => 
				{
					// Created inside the continuation after PushToUnityThread, as Unity web
					// requests are made on the main thread; the coroutine then waits for it.
					req = UnityWebRequest.Get(addr);
					return pump.RunCoroutine(() => RunRequest(req), 0);
				})
				.Then<object>(_ => 
				{
					// Only a connection failure counts as a network error here; other failures
					// fall through to the status check, which rejects anything but 200.
					if(req.result == UnityWebRequest.Result.ConnectionError)
					{
						throw new Exception("Network error: " + req.error);
					} 
					else if(req.responseCode != 200)
					{
						throw new Exception("Invalid server response: " + req.responseCode + req.downloadHandler.text);
					}

					// Expected body: a JSON object whose "data" object holds name, addr, port and
					// a base64 key; a missing "data" or non-object body throws in the next step.
					return Json.Deserialize(req.downloadHandler.text, true);
				})
				.Then(d => 
				{
					//force conversion to string and int
					var msvr = (Dictionary<string, object>)(d as Dictionary<string, object>)["data"];
					var name = GetString(msvr, "name");
					var addr = GetString(msvr, "addr");
					int port;
					if(!GetInt(msvr, "port", out port))
						throw new Exception("Invalid or no port specified in server info data");
					// A missing key gives null and Convert.FromBase64String then throws, as it
					// does for malformed base64.
					var key = Convert.FromBase64String(GetString(msvr, "key"));

					Debug.Log("Got server " + name + " at " + addr + ":" + port + "; key: " + key.Length + " bytes");

					return new ServerAddress(
						new IPEndPoint(
							IPAddress.Parse(addr), port), key);
				}, err => 
				{
					// Errors reaching this callback are logged and replaced by the fallback
					// address, so the job resolves instead of failing.
					Debug.LogError("Error getting server info at " + infoAddr + ": " + err.Message + "\nUsing fallback");
					return new ServerAddress(fallback, fallbackKey);
				});
		}
	}

	/// <summary>
	/// A dummy platform interface for platform-free testing.
	/// </summary>
	internal class DummyPlatformInterface : IPlatformInterface
	{
		private class LoginToken : ILoginToken
		{
			public LoginToken(string userid, string token, string username, string platform)
			{
				this.Userid = userid;
				this.Token = token;
				this.Username = username;
				this.Platform = platform;
			}

			public string Userid 
			{
				get;
				private set;
			}

			public string Token 
			{
				get;
				private set;
			}

			public string Username 
			{
				get;
				private set;
			}

			public string Platform 
			{
				get;
				private set;
			}

			public void Discard ()
			{ }
		}

		/// <summary>
		/// Base64 data decoded on every GetAvatar call that finds no avatar file, and handed out
		/// with the PNG mime type.
		/// </summary>
		private static string DefaultAvatarData = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAACXBIWXMAAAsTAAALEwEAmpwYAAAABGdBTUEAALGOfPtRkwAAACBjSFJNAAB6JQAAgIMAAPn/AACA6QAAdTAAAOpgAAA6mAAAF2+SX8VGAAAAdUlEQVR42mJgIBEABBDJCCCAGIH4////UA4jI1ZFyAoAAgghBBT7j1U1BMH0AAQQE6lOAggg7FbjEQQIIJIRQACRjAACiGQEEEAkI4AAItZncAUAAcSIqRo5+jClAAKIkRh7kI0ACCCSEUAAkYwAAohkBBBgADm1JPCUK7vyAAAAAElFTkSuQmCC";

		private string userid;
		private string username;
		private string accessToken;
		private string avatarFile;

		private TextureData loadedAvatar;

		private ServerEndpointGetter serverEndpoint;

		/// <summary>
		/// Initializes a new instance of the <see cref="SlapNetwork.Impl.DummyPlatformInterface"/> class.
		/// </summary>
		/// <param name="userid">Dummy user id. Use some random value for multiple test instances.</param>
		/// <param name="username">Username.</param>
		/// <param name="accessToken">Access token.</param>
		/// <param name="avatarFile">Avatar file. Must be in either PNG, BMP or JPEG format. May be null to use default avatar.</param>
		public DummyPlatformInterface(string userid, string username, string accessToken, string avatarFile, bool threaded, string serverIp = "127.0.0.1", int serverPort = 6060, byte[] publicKey = null)
		{
			this.userid = userid;
			this.username = username;
			this.accessToken = accessToken;
			this.avatarFile = avatarFile;
			this.AllowThreading = threaded;

			this.serverEndpoint = new ServerEndpointGetter(
				infoAddr: NetworkSettings.Get("server-info", "http://" + serverIp + ":" + serverPort + "/api/serverinfo/info"),
				platform: PlatformName,
				fallbackIp: serverIp,
				fallbackPort: serverPort,
				fallbackKey: publicKey);
		}

		public void SetAccessToken(string tok)
		{
			this.accessToken = tok;
		}

		public string PlatformName
		{
			get
			{
				return "dummy";
			}
		}

		public bool AllowThreading 
		{
			get;
			private set;
		}

		public Job<ServerAddress> GetServerAddress()
		{
			return serverEndpoint.GetEndpoint();
		}

		public string GetUserid()
		{
			return userid;
		}

		public Job<string> GetAccessToken()
		{
			return Job<string>.Resolved(accessToken);
		}

		public Job<string> GetPlatformId()
		{
			return Job<string>.Resolved(PlatformName + ":" + GetUserid());
		}

		private static string GetMimeType(string ext)
		{
			// Case and a leading dot are ignored, e.g. ".JPG" maps to image/jpeg; an empty or
			// unknown extension gives application/octet-stream.
			switch(ext.TrimStart('.').ToLower()) 
			{
				case "png":
					return "image/png";
				case "jpg":
				case "jpeg":
					return "image/jpeg";
				case "bmp":
					return "image/bmp";
				default:
					return "application/octet-stream";
			}
		}

		public Job<TextureData> GetAvatar()
		{
			// Only an avatar read from file is cached; the default avatar is decoded again on
			// every call.
			if(loadedAvatar != null)
				return Job<TextureData>.Resolved(loadedAvatar);
			// File.Exists returns false for a null path, which is how a null avatarFile selects
			// the default.
			if(File.Exists(avatarFile))
			{
				//use avatar file
				var mimetype = GetMimeType(Path.GetExtension(avatarFile));
				var data = File.ReadAllBytes(avatarFile);
				loadedAvatar = new TextureData(mimetype, data);
				return Job<TextureData>.Resolved(loadedAvatar);
			}
			else 
			{
				//use default avatar
				var data = Convert.FromBase64String(DefaultAvatarData);
				return Job<TextureData>.Resolved(new TextureData("image/png", data));
			}
		}

		public Job<string> GetUsername()
		{
			return Job<string>.Resolved(username);
		}

		public string GetCountryCode()
		{
			return "World";
		}

		public Job<ILoginToken> GetLoginToken()
		{
			// The token's user id carries the platform prefix, e.g. "dummy:42", matching
			// GetPlatformId.
			return Job<ILoginToken>.Resolved(new LoginToken(PlatformName + ":" + userid, accessToken, username, PlatformName));
		}

		public string FilterUserString(string str)
		{
			return str;
		}
	}
}
