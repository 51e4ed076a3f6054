/*
 * Runs end-to-end xUnit checks of the teleport mod on the stub engine, with parallel runs turned
 * off because the engine keeps static state. Each test gets a fresh temporary config folder and a
 * free loopback port, passed on through TELEPORTRAY_PORT. A test starts the game and sends text
 * commands through Do, which runs one 1/60 s frame after each command. It then asserts on the text
 * from Game.State, on the saved config file, or on HUD tips. The network tests add a second
 * NetworkManager peer that exchanges named messages with the game's own network manager. Dispose
 * destroys every object between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeleportRay
{
    public class TeleportRayTests : IDisposable
    {
        private const string Permission = "lanvarix.teleportray.permission";
        private const string Request = "lanvarix.teleportray.teleport.request";
        private const string Response = "lanvarix.teleportray.teleport.response";

        /// <summary>
        /// Binding to port 0 makes the OS choose a free port; the listener is stopped again so the
        /// game can bind that port itself.
        /// </summary>
        public TeleportRayTests()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Environment.SetEnvironmentVariable("TELEPORTRAY_PORT", ((IPEndPoint)probe.LocalEndpoint).Port.ToString());
            probe.Stop();
        }

        public void Dispose()
        {
            // Inactive objects are included. Children that their parent already destroyed are
            // skipped by Destroy's null check.
            foreach (Transform t in Object.FindObjectsOfType<Transform>(true)) Object.Destroy(t.gameObject);
        }

        private static string ConfigText => File.ReadAllText(Path.Combine(Paths.ConfigPath, "lanvarix.teleportray.cfg"));

        private static List<string> Tips => HUDManager.Instance.tips;

        private static void Host()
        {
            Game.Start();
            Game.Network.StartHost();
        }

        /// <summary>
        /// An empty command just runs one frame, so Do("") refreshes the state without any input.
        /// </summary>
        private static string Do(params string[] commands)
        {
            foreach (string command in commands)
            {
                Game.Command(command);
                Engine.RunFrame(1f / 60f);
            }
            return Game.State();
        }

        /// <summary>
        /// Frames of zero length let messages arrive without advancing game time. The wait fails
        /// after 10 s of real time.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
                Engine.RunFrame(0f);
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Steps in 0.1 s frames, roughly ten per second, to push game time past the mod's retry
        /// and timeout delays.
        /// </summary>
        private static void Wait(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.1f) Engine.RunFrame(0.1f);
        }

        private static NetworkManager Peer(bool host)
        {
            NetworkManager peer = new GameObject("Peer").AddComponent<NetworkManager>();
            if (host) peer.StartHost();
            else peer.StartClient();
            return peer;
        }

        /// <summary>
        /// Permission messages carry a single byte with no id. Requests and responses start with
        /// the id, followed by the target position when one is given, or by the byte otherwise. For
        /// example, Send(host, Response, 1, 7, 1) writes id 7 and then byte 1 to client 1.
        /// </summary>
        private static void Send(NetworkManager from, string name, ulong to, uint id, byte value, Vector3? target = null)
        {
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp);
            if (name != Permission) writer.WriteValueSafe(ref id);
            Vector3 position = target.GetValueOrDefault();
            if (target.HasValue) writer.WriteValueSafe(ref position);
            else writer.WriteValueSafe(ref value);
            from.CustomMessagingManager.SendNamedMessage(name, to, writer, NetworkDelivery.ReliableSequenced);
        }

        [Fact]
        public void LoadingBindsTheConfigAndMakesTheRunnerOnce()
        {
            // The file sets the distance to 500, yet the test expects 100 on load. It also expects
            // the missing Curve Teleport Key entry to be written with T.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "lanvarix.teleportray.cfg"), "[General]\nRay Color = #112233\nStraight Teleport Distance = 500\n");
            Game.Start();
            Assert.Contains("Curve Teleport Key = T", ConfigText);
            Assert.Contains("Ray Color = #112233", ConfigText);
            Assert.Equal(100f, Plugin.StraightTeleportDistance.Value);
            GameObject runner = GameObject.Find("/TeleportRay_Runner");
            // The runner must survive a scene load as the same object. Once destroyed, the next
            // load must make a new one.
            Game.LoadScene("Second");
            Assert.True(runner != null && runner == GameObject.Find("/TeleportRay_Runner"));
            Object.Destroy(runner);
            Game.LoadScene("Third");
            Assert.True(GameObject.Find("/TeleportRay_Runner") != null);
        }

        [Fact]
        public void StatusTextIsBuiltInTheHudAndHiddenBySettings()
        {
            Host();
            // Default HUD: no markers, position (340, 200), color #00F0FF.
            Assert.Contains("hud: MARKER: -- / -- at (340, 200) #00F0FF", Do(""));
            Assert.Equal("3270-Regular SDF", GameObject.Find(Game.StatusPath).GetComponent<TextMeshProUGUI>().font);
            Assert.Contains("hud: hidden", Do("set General Marker Teleport UI Enabled = false"));
            Assert.Contains("hud: MARKER", Do("set General Marker Teleport UI Enabled = true"));
        }

        [Fact]
        public void DraggingMovesTheTextAndSavesItsClampedPosition()
        {
            Host();
            Do("");
            // With a scale factor of 2, screen drags are halved: (20, -20) moves the text from
            // (340, 200) to (350, 190). A further 100 would reach 400 on x, but the test expects
            // it clamped to 373.
            GameObject.Find("/Systems/UI/Canvas").GetComponent<Canvas>().scaleFactor = 2f;
            Assert.Contains("at (350, 190)", Do("drag 20 -20"));
            Assert.Contains("Position X = 350", ConfigText);
            Assert.Contains("at (373, 190)", Do("drag 100 0"));
            Assert.Contains("Position X = 373", ConfigText);
        }

        [Fact]
        public void LiveSettingsApplyAtOnceAndASceneLoadDropsTheMarkers()
        {
            Host();
            Do("X");
            // Game.Command runs no frame, so these settings must show in the state at once.
            Game.Command("set General Ray Color = #FF0000");
            Game.Command("set Position Position Y = -10");
            Assert.Contains("hud: MARKER: A / -- at (340, -10) #FF0000", Game.State());
            // An unparsable color falls back to the default #00F0FF.
            Game.Command("set General Ray Color = nonsense");
            Assert.Contains("#00F0FF", Game.State());
            Assert.Contains("hud: MARKER: -- / --", Do("scene Other", ""));
        }

        [Fact]
        public void CurveTeleportLandsWhereTheArcMeetsTheFloor()
        {
            Host();
            // The first T shows a 13-point arc ending at z 8.95, and the second T teleports there.
            Assert.Contains("ray TeleportRay_CurveRay: 13 points, ends at (0.00, 0.00, 8.95)", Do("T"));
            Assert.Contains("player: (0.00, 0.00, 8.95)", Do("T"));
            // Aiming along -x from x = -45 gives no landing: the player stays put and no ray is
            // left drawn.
            string state = Do("walk -45 0 0", "look -1 0 0", "T", "T");
            Assert.Contains("player: (-45.00, 0.00, 0.00)", state);
            Assert.DoesNotContain("ray ", state);
        }

        [Fact]
        public void StraightTeleportGoesTheDistanceOrStopsShortOfTheWall()
        {
            Host();
            // Along -x the jump covers the full 100 units at height 1.60. Along +z it ends at
            // 19.50, short of the wall.
            Assert.Contains("player: (-100.00, 1.60, 0.00)", Do("look -1 0 0", "Y", "Y"));
            Assert.Contains("player: (0.00, 1.60, 19.50)", Do("walk 0 0 0", "look 0 0 1", "Y", "Y"));
        }

        [Fact]
        public void MarkersReturnThePlayerWithTheirFlags()
        {
            Host();
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            player.isInsideFactory = true;
            // X saves marker A and C saves marker B, each with the player's inside-factory and
            // elevator flags at that moment. Returning to a marker restores its position and those
            // flags.
            Assert.Contains("hud: MARKER: A / --", Do("walk 1 0 1", "X"));
            player.isInsideFactory = false;
            player.isInElevator = true;
            Assert.Contains("hud: MARKER: A / B", Do("walk 2 0 2", "C"));
            Assert.Contains("player: (1.00, 0.00, 1.00) inside=True elevator=False", Do("walk 9 0 9", "X"));
            Assert.Contains("player: (2.00, 0.00, 2.00) inside=False elevator=True", Do("C"));
        }

        [Fact]
        public void ResetClearsMarkersAndRays()
        {
            Host();
            Assert.Contains("ray TeleportRay_CurveRay", Do("X", "C", "T"));
            // F5 clears both markers and any drawn ray.
            string state = Do("F5");
            Assert.Contains("hud: MARKER: -- / --", state);
            Assert.DoesNotContain("ray ", state);
        }

        [Fact]
        public void RaySettingsApplyLiveAndDisablingStopsTheKeys()
        {
            Host();
            Do("T");
            Assert.Contains("ends at (0.00, 0.00, 8.95) #FF0000", Do("set General Ray Color = #FF0000"));
            string state = Do("set General TeleportRay Enabled = false", "T");
            Assert.Contains("hud: hidden", state);
            Assert.DoesNotContain("ray ", state);
            Assert.Contains("TeleportRay: TeleportRay is disabled.", Tips);
            Assert.Contains("ray TeleportRay_CurveRay", Do("set General TeleportRay Enabled = true", "T"));
        }

        [Fact]
        public void ClientAsksForPermissionUntilTheHostAnswers()
        {
            Game.Start();
            NetworkManager host = Peer(true);
            int queries = 0;
            host.CustomMessagingManager.RegisterNamedMessageHandler(Permission, (sender, reader) => queries++);
            Game.Network.StartClient();
            Until(() => queries == 1);
            // The first query goes out at once; after about 7 s of game time the count must reach
            // 4. The "not received" tip must appear exactly once.
            Wait(7.1f);
            Until(() => queries == 4);
            Assert.Single(Tips, "TeleportRay: Host permission has not been received. TeleportRay remains disabled.");
            Send(host, Permission, 1, 0, 1);
            Until(() => TeleportPermission.Allowed);
            Assert.Contains("TeleportRay: Host permission granted. TeleportRay is available.", Tips);
            Assert.Contains("ray TeleportRay_CurveRay", Do("T"));
            Send(host, Permission, 1, 0, 0);
            Until(() => !TeleportPermission.Allowed);
            Assert.Contains("TeleportRay: Host permission denied. TeleportRay is disabled.", Tips);
            string state = Do("");
            Assert.Contains("hud: hidden", state);
            Assert.DoesNotContain("ray ", state);
        }

        [Fact]
        public void HostAnswersQueriesAndApprovesOnlyValidRequests()
        {
            Host();
            NetworkManager client = Peer(false);
            List<(uint, byte)> answers = new List<(uint, byte)>();
            client.CustomMessagingManager.RegisterNamedMessageHandler(Permission, (sender, reader) =>
            {
                reader.ReadValueSafe(out byte value);
                // Permission messages have no id, so 0 is recorded for them.
                answers.Add((0, value));
            });
            client.CustomMessagingManager.RegisterNamedMessageHandler(Response, (sender, reader) =>
            {
                reader.ReadValueSafe(out uint id);
                reader.ReadValueSafe(out byte value);
                answers.Add((id, value));
            });
            // The client counts as a second player once allPlayerScripts holds two entries.
            Until(() => StartOfRound.Instance.allPlayerScripts.Length == 2);
            Send(client, Permission, 0, 0, 0);
            // Request 1 (z 1000) must be approved. Request 2 (z 1010) and request 3 (NaN) must be
            // refused, as must request 4 while the player is dead.
            Send(client, Request, 0, 1, 0, new Vector3(0f, 0f, 1000f));
            Send(client, Request, 0, 2, 0, new Vector3(0f, 0f, 1010f));
            Send(client, Request, 0, 3, 0, new Vector3(float.NaN, 0f, 0f));
            Until(() => answers.Count == 4);
            StartOfRound.Instance.allPlayerScripts[1].isPlayerDead = true;
            Send(client, Request, 0, 4, 0, new Vector3(0f, 0f, 1f));
            Until(() => answers.Count == 5);
            StartOfRound.Instance.allPlayerScripts[1].isPlayerDead = false;
            Game.Command("set General Allow Clients = false");
            Send(client, Request, 0, 5, 0, new Vector3(0f, 0f, 1f));
            Until(() => answers.Contains((5u, (byte)0)));
            // The sixth entry is the permission denial sent out when Allow Clients turns off; it
            // must come before the answer to request 5.
            Assert.Equal(new[] { (0u, (byte)1), (1u, (byte)1), (2u, (byte)0), (3u, (byte)0), (4u, (byte)0), (0u, (byte)0) }, answers.Take(6));
        }

        [Fact]
        public void ClientTeleportsOnlyWithTheHostsApproval()
        {
            Game.Start();
            NetworkManager host = Peer(true);
            List<uint> requests = new List<uint>();
            // This host grants every permission query at once.
            host.CustomMessagingManager.RegisterNamedMessageHandler(Permission, (sender, reader) => Send(host, Permission, sender, 0, 1));
            host.CustomMessagingManager.RegisterNamedMessageHandler(Request, (sender, reader) =>
            {
                reader.ReadValueSafe(out uint id);
                requests.Add(id);
            });
            Game.Network.StartClient();
            Until(() => TeleportPermission.Allowed);
            // The first T draws the arc; the second sends one request to the host instead of
            // moving the player.
            Do("T", "T");
            Until(() => requests.Count == 1);
            // Pressing again while a request is pending only shows the waiting tip.
            Do("T", "T");
            Assert.Contains("TeleportRay: Waiting for host approval.", Tips);
            Send(host, Response, 1, requests[0], 1);
            Until(() => Game.State().Contains("player: (0.00, 0.00, 8.95)"));
            Do("T", "T");
            Until(() => requests.Count == 2);
            Send(host, Response, 1, requests[1], 0);
            Until(() => Tips.Contains("TeleportRay: Host rejected the teleport request."));
            Do("T", "T");
            // The third request gets no answer, so after 5 s it times out and the player stays at
            // the last approved spot.
            Wait(5.1f);
            Assert.Contains("TeleportRay: Teleport request timed out. Host approval was not received.", Tips);
            Assert.Contains("player: (0.00, 0.00, 8.95)", Game.State());
        }
    }
}
