// The start: plays the Unity player's part for the game's scripts and no more.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityStandIn;

namespace Host
{
    public static class Program
    {
        const string Usage = "usage: Host [--frames N] [--data DIR] [--keys FILE] [--scene NAME] [--editor] [key value ...]";

        // The process ends when the player quits, as Unity's does, whatever threads the game left running.
        public static int Main(string[] args)
        {
            int code = Run(args);
            Environment.Exit(code);
            return code;
        }

        public static int Run(string[] args)
        {
            int frames = -1;
            string scene = MenuScene.Name;
            var keys = new List<(int frame, KeyCode key, bool down)>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--frames" && i + 1 < args.Length && int.TryParse(args[i + 1], out frames))
                {
                    i++;
                }
                else if (args[i] == "--data" && i + 1 < args.Length)
                {
                    Player.PersistentDataPath = args[++i];
                }
                else if (args[i] == "--keys" && i + 1 < args.Length)
                {
                    if (!ReadKeys(args[++i], keys))
                    {
                        return 2;
                    }
                }
                else if (args[i] == "--scene" && i + 1 < args.Length)
                {
                    scene = args[++i];
                }
                else if (args[i] == "--editor")
                {
                    // The editor's copy of a two-copy test scene, which drives the player's copy.
                    Player.IsEditor = true;
                }
                else if (!args[i].StartsWith("--") && i + 1 < args.Length)
                {
                    // A game setting, "key value", that the game reads from the command line itself.
                    i++;
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            Start(scene);
            // Frames run at 60 a second of real time, as the player shows them; the game paces its match by a clock.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int frame = 0; frame != frames && !Player.QuitRequested; frame++)
            {
                var due = TimeSpan.FromSeconds(frame / 60.0) - clock.Elapsed;
                if (due > TimeSpan.Zero)
                {
                    System.Threading.Thread.Sleep(due);
                }
                foreach (var k in keys)
                {
                    if (k.frame == frame)
                    {
                        InputFeed.SetKey(k.key, k.down);
                    }
                }
                Player.Frame();
            }
            if (!Player.QuitRequested)
            {
                UnityEngine.Application.Quit();
            }
            return 0;
        }

        // What the player does at the start: the game's load-time methods, its data, then the first scene (the menu
        // scene, or a developer scene named by --scene).
        public static void Start(string scene = MenuScene.Name)
        {
            Player.RunInitializeOnLoadMethods(typeof(FileSystem.Filesystem).Assembly);
            // The STUN server that the network code asks at its "stun-server" setting: a stand-in, when it is on this machine.
            var stun = System.Net.IPEndPoint.Parse(SlapNetwork.NetworkSettings.Get("stun-server", "127.0.0.1:3478"));
            if (System.Net.IPAddress.IsLoopback(stun.Address))
            {
                Stun.StunServerStandIn.Start(stun);
            }
            ServeRooms();
            GameData.Register();
            MenuScene.Register();
            MatchData.Register();
            TestScenes.Register();
            UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
        }

        // The Photon room server that every process's Photon stand-in shares, at the "photon-server" setting (the
        // address its server settings name); the first process that finds none answering there on this machine serves it.
        public static void ServeRooms()
        {
            var rooms = System.Net.IPEndPoint.Parse(SlapNetwork.NetworkSettings.Get("photon-server", "127.0.0.1:4530"));
            var settings = Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings;
            settings.Server = rooms.Address.ToString();
            settings.Port = rooms.Port;
            if (System.Net.IPAddress.IsLoopback(rooms.Address) && Photon.Pun.RoomServer.Start(rooms) != null)
            {
                Debug.Log("Photon room server stand-in serves " + rooms);
            }
        }

        // A key script: one "frame key down|up" a line (frame from 0, key a KeyCode name), applied
        // before that frame runs.
        static bool ReadKeys(string path, List<(int frame, KeyCode key, bool down)> keys)
        {
            if (!File.Exists(path))
            {
                Console.Error.WriteLine("no key script " + path);
                return false;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0)
                {
                    continue;
                }
                if (f.Length != 3 || !int.TryParse(f[0], out int frame) || !Enum.TryParse(f[1], out KeyCode key)
                    || (f[2] != "down" && f[2] != "up"))
                {
                    Console.Error.WriteLine("bad key script line: " + line);
                    return false;
                }
                keys.Add((frame, key, f[2] == "down"));
            }
            return true;
        }
    }
}
