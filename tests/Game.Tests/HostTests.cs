/*
 * Runs the host entry point: --frames 120 with --data must give exit code 0, exactly 120 frames, a
 * quit request and that folder as persistentDataPath, while --frames with no value gives 2.
 */
using System;
using System.IO;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    public class HostTests
    {
        [Fact]
        public void StartRunsTheFramesAndQuits()
        {
            Player.Reset();
            var dir = Path.Combine(Path.GetTempPath(), "gametests-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, Host.Program.Run(new[] { "--frames", "120", "--data", dir }));
            Assert.Equal(120, UnityEngine.Time.frameCount);
            Assert.True(Player.QuitRequested);
            Assert.Equal(dir, UnityEngine.Application.persistentDataPath);
            Assert.Equal(2, Host.Program.Run(new[] { "--frames" }));
        }
    }
}
