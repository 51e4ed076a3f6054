// Plays BepInEx's part and the game's for the plugin: loads it, builds the scene, starts the network and turns typed commands into key presses and frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TeleportRay
{
    public static class Game
    {
        /// <summary>
        /// State and Drag find the plugin's marker status text by this full path, so it resolves
        /// only while an object with exactly that name and chain of parents exists.
        /// </summary>
        public const string StatusPath = "/Systems/UI/Canvas/IngamePlayerHUD/TeleportRay_MarkerStatus";
        public static Plugin Plugin;
        public static NetworkManager Network;

        public static void Main(string[] args)
        {
            // Any argument equal to client picks client mode, and the config path has to change
            // before Start, because the plugin's base constructor opens its config file from
            // Paths.ConfigPath; a second process thus keeps its own file.
            bool client = args.Contains("client");
            if (client) Paths.ConfigPath = Path.Combine("BepInEx", "client", "config");
            Start();
            // The network starts only after Start has hooked the connect callback and built the
            // scene.
            if (client) Network.StartClient();
            else Network.StartHost();

            // Console input is read on a background thread so the frame loop never blocks; the end
            // of input completes the collection, which lets Main return.
            BlockingCollection<string> commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            Stopwatch clock = Stopwatch.StartNew();
            double waitUntil = 0;
            bool ran = false;
            // The loop runs while input may still arrive or wait in the queue, and while a taken
            // command still owes its state report.
            while (!commands.IsCompleted || ran)
            {
                // Only one command is in flight: the next line is not taken until the previous
                // one's state has been printed.
                if (!ran && commands.TryTake(out string command))
                {
                    // Most commands return 0, so their state prints after one frame; wait 0.5
                    // keeps frames running and prints once the stopwatch shows about half a second
                    // more.
                    waitUntil = clock.Elapsed.TotalSeconds + Command(command);
                    ran = true;
                }
                // Every pass runs one frame with a fixed 1/60 s step, whatever time really passed,
                // and frames keep running while no command is queued.
                Engine.RunFrame(1f / 60f);
                if (ran && clock.Elapsed.TotalSeconds >= waitUntil)
                {
                    Console.Write(State());
                    ran = false;
                }
                Thread.Sleep(16);
            }
        }

        // Loads the plugin as BepInEx does, then the first scene; the caller starts the network.
        public static void Start()
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            // Both manager objects survive SceneManager loads, so the scene command keeps the same
            // plugin and network.
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
            GameObject network = new GameObject("NetworkManager");
            Object.DontDestroyOnLoad(network);
            Network = network.AddComponent<NetworkManager>();
            // On the host, each newly connected client gets a player object in the current scene.
            Network.OnClientConnectedCallback += id => AddPlayer(id);
            LoadScene("SampleSceneRelay");
        }

        public static void LoadScene(string name)
        {
            SceneManager.LoadScene(name);
            // Every load rebuilds the objects the plugin looks for, starting with the
            // Systems/UI/Canvas chain that StatusPath runs through.
            GameObject canvas = Child(Child(new GameObject("Systems"), "UI"), "Canvas");
            canvas.AddComponent<Canvas>();
            GameObject counter = Child(Child(Child(canvas, "IngamePlayerHUD"), "BottomMiddle"), "ValueCounter");
            Child(counter, "Text").AddComponent<TextMeshProUGUI>().font = "3270-Regular SDF";
            new GameObject("HUDManager").AddComponent<HUDManager>();
            // AddComponent runs Awake at once, which sets StartOfRound.Instance before the next
            // line reads it; the new round starts with an empty allPlayerScripts.
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            StartOfRound.Instance.localPlayerController = AddPlayer(Network.LocalClientId);
            // Other connected clients get player objects again in the new scene; the local one was
            // added just before.
            foreach (ulong id in Network.ConnectedClientsIds.Where(id => id != Network.LocalClientId)) AddPlayer(id);
            // The floor's top sits at y = 0 (center -0.5, height 1) over 100 by 100 units, and the
            // wall's near face at z = 20, 10 units high; both have only colliders, which is all
            // the rays need.
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            Box("Wall", new Vector3(0f, 5f, 20.5f), new Vector3(100f, 10f, 1f));
        }

        // Returns the seconds that a wait asks for.
        public static float Command(string line)
        {
            // Empty entries are dropped, so runs of spaces still split into the right words.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            // A blank line runs nothing, but Main still prints a state report for it.
            if (words.Length == 0) return 0;
            try
            {
                // Each case checks its word count; a known name with the wrong count falls through
                // to key parsing, so look with two numbers ends as an unknown command.
                switch (words.FirstOrDefault())
                {
                    case "look" when words.Length == 4:
                        // Points the camera along the given vector, e.g. look 0 0 1 faces the wall
                        // at z = 20; both rays start from this camera.
                        player.gameplayCamera.transform.forward = Vector(words);
                        return 0;
                    case "walk" when words.Length == 4:
                        // Moves the player by setting the transform directly; the camera follows
                        // 1.6 units above it.
                        player.transform.position = Vector(words);
                        return 0;
                    case "wait" when words.Length == 2:
                        return Number(words[1]);
                    case "drag" when words.Length == 3:
                        Drag(new Vector2(Number(words[1]), Number(words[2])));
                        return 0;
                    case "scene" when words.Length == 2:
                        LoadScene(words[1]);
                        return 0;
                    // Form: set Section Key = value. The split at the first = lets the value hold
                    // more = signs, and the split at the first space lets only the key hold
                    // spaces; an unbound pair leaves the switch by break and ends as an unknown
                    // command.
                    case "set" when line.Contains('='):
                        string[] parts = line.Substring(4).Split('=', 2);
                        string[] names = parts[0].Trim().Split(' ', 2);
                        ConfigEntryBase entry = names.Length == 2 ? Plugin.Config[names[0], names[1]] : null;
                        if (entry == null) break;
                        entry.SetSerializedValue(parts[1].Trim());
                        return 0;
                }
                // Any other line is read as key names, case-insensitively, and pressed only when
                // every word names a key; one unknown word rejects the whole line.
                Key[] keys = words.Select(w => Enum.TryParse(w, true, out Key key) ? key : Key.None).ToArray();
                if (!keys.Contains(Key.None))
                {
                    // Keys are pressed in the order typed, before Main runs the next frame.
                    foreach (Key key in keys) Keyboard.current.Press(key);
                    return 0;
                }
            }
            catch (FormatException)
            {
            }
            // Reached by unmatched lines and by numbers that float.Parse cannot read; other
            // exceptions still propagate to Main.
            Console.WriteLine("unknown command: " + line);
            return 0;
        }

        public static string State()
        {
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            StringBuilder state = new StringBuilder();
            state.AppendLine($"player: {Text(player.transform.position)} inside={player.isInsideFactory} elevator={player.isInElevator} ship={player.isInHangarShipRoom}");
            GameObject status = GameObject.Find(StatusPath);
            // A missing status object and one that is inactive, itself or through a parent, both
            // read as hidden.
            if (status == null || !status.activeInHierarchy) state.AppendLine("hud: hidden");
            else
            {
                TextMeshProUGUI text = status.GetComponent<TextMeshProUGUI>();
                Vector2 at = status.GetComponent<RectTransform>().anchoredPosition;
                // Invariant formatting keeps the output the same in every locale; the color prints
                // as six hex digits without alpha.
                state.AppendLine(FormattableString.Invariant($"hud: {text.text} at ({at.x:0.##}, {at.y:0.##}) #{ColorUtility.ToHtmlStringRGB(text.color)}"));
            }
            // FindObjectsOfType skips inactive objects, so only shown rays and circles are listed.
            foreach (LineRenderer line in Object.FindObjectsOfType<LineRenderer>())
            {
                // The last point is a ray's end or, for the closed circle, its starting point
                // again.
                state.AppendLine($"ray {line.gameObject.name}: {line.positionCount} points, ends at {Text(line.GetPosition(line.positionCount - 1))} #{ColorUtility.ToHtmlStringRGB(line.startColor)}");
            }
            return state.ToString();
        }

        private static void Drag(Vector2 delta)
        {
            GameObject area = GameObject.Find(StatusPath + "/TeleportRay_MarkerStatus_DragArea");
            if (area == null || !area.activeInHierarchy)
            {
                Console.WriteLine("nothing to drag");
                return;
            }
            // One event goes through pointer down, drag and end drag in that order, acting as a
            // single-step drag by delta.
            PointerEventData data = new PointerEventData { delta = delta };
            area.GetComponent<IPointerDownHandler>().OnPointerDown(data);
            area.GetComponent<IDragHandler>().OnDrag(data);
            area.GetComponent<IEndDragHandler>().OnEndDrag(data);
        }

        private static PlayerControllerB AddPlayer(ulong id)
        {
            PlayerControllerB player = new GameObject("Player" + id).AddComponent<PlayerControllerB>();
            player.actualClientId = id;
            GameObject camera = Child(player.gameObject, "Camera");
            // The camera sits 1.6 units above the player's origin, so after walk 0 0 0 rays start
            // at (0, 1.6, 0).
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = camera.AddComponent<Camera>();
            // Append builds a new array on each call, putting this player after any already
            // listed.
            StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Append(player).ToArray();
            return player;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            // Passing false keeps the child's local transform at its defaults instead of
            // preserving a world position.
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static void Box(string name, Vector3 center, Vector3 size)
        {
            GameObject box = new GameObject(name);
            box.transform.position = center;
            box.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Invariant culture makes 0.5 parse in every locale; text that is not a number throws
        /// FormatException, which Command catches.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Vector3 Vector(string[] words) => new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));

        private static string Text(Vector3 v) => FormattableString.Invariant($"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})");
    }
}
