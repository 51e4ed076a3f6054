/*
 * Sets up a BepInEx plugin that binds its settings, creates one shared TeleportRayController, and
 * keeps a persistent runner object whose Update drives everything each frame. The runner ticks
 * TeleportPermission first. If the system is off or not permitted, it shuts the controller down;
 * otherwise it reads the configured keys, ticks the controller and refreshes the HUD.
 * MarkerTeleportHud builds a status label under the in-game HUD on demand, colors and positions it
 * from config, and lets the player drag it, writing the new position back to config. Each scene
 * load resets the controller and destroys the label so it is rebuilt for the new scene.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TeleportRay
{
    [BepInPlugin("lanvarix.teleportray", "TeleportRay", "1.0.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static copies of the plugin's logger and config file, so static helpers such as
        /// MarkerTeleportHud.SavePosition can log and save without a plugin instance.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigFile ConfigFile;

        // General Settings
        internal static ConfigEntry<bool> TeleportRayEnabled;
        internal static ConfigEntry<bool> MarkerStatusUIEnabled;
        internal static ConfigEntry<string> RayColor;

        // UI Position
        internal static ConfigEntry<float> PositionX;
        internal static ConfigEntry<float> PositionY;

        // Controls
        internal static ConfigEntry<Key> CurveTeleportKey;
        internal static ConfigEntry<Key> MarkerTeleportKey;    // A
        internal static ConfigEntry<Key> MarkerTeleportBKey;   // B
        internal static ConfigEntry<Key> StraightTeleportKey;
        /// <summary>
        /// The AcceptableValueRange on this entry keeps it between 1 and 100.
        /// </summary>
        internal static ConfigEntry<float> StraightTeleportDistance;
        internal static ConfigEntry<bool> AllowClients;

        internal static ConfigEntry<Key> ResetMarkerTeleportKey;

        /// <summary>
        /// Created once in Awake; every caller reaches it through the null-conditional operator, so
        /// calls made before Awake do nothing.
        /// </summary>
        internal static TeleportRayController Controller;
        /// <summary>
        /// Holds the one runner object; it stays null until the first scene load.
        /// </summary>
        private static GameObject runnerObject;

        private void Awake()
        {
            Log = Logger;
            ConfigFile = Config;

            Log.LogInfo("TeleportRay loaded.");

            TeleportRayEnabled = Config.Bind("General", "TeleportRay Enabled", true, "Enable or disable the TeleportRay system.");
            AllowClients = Config.Bind("General", "Allow Clients", true, "Allow connected clients to use TeleportRay. Host only; clients receive the host setting.");

            MarkerStatusUIEnabled = Config.Bind("General", "Marker Teleport UI Enabled", true, "Show or hide the MARKER: A / B status text.");
            RayColor = Config.Bind("General", "Ray Color", "#00F0FF", "Color of the ray, circles, and marker status text in HEX format, for example #00F0FF.");

            CurveTeleportKey = Config.Bind("Controls", "Curve Teleport Key", Key.T, "Press once to show the Curve Teleport ray. Press again to teleport.");
            StraightTeleportKey = Config.Bind("Controls", "Straight Teleport Key", Key.Y, "Toggle a straight ray up to the configured distance.");
            MarkerTeleportKey = Config.Bind("Controls", "Marker Teleport A Key", Key.X, "Place or return to Marker Teleport A.");
            MarkerTeleportBKey = Config.Bind("Controls", "Marker Teleport B Key", Key.C, "Place or return to Marker Teleport B.");
            ResetMarkerTeleportKey = Config.Bind("Controls", "Reset Marker Teleport Key", Key.F5, "Reset both teleport rays and Marker Teleport A/B destinations.");
            // An AcceptableValueRange makes BepInEx clamp both the loaded and the assigned values
            // to 1–100.
            StraightTeleportDistance = Config.Bind("General", "Straight Teleport Distance", 100f, new ConfigDescription("Maximum Straight Teleport distance in meters (1–100 m).", new AcceptableValueRange<float>(1f, 100f)));

            // Offsets are measured from the screen center because the label is anchored at the
            // center. The ranges also clamp positions saved after a drag.
            PositionX = Config.Bind("Position", "Position X", 340f, new ConfigDescription("Marker status text X position relative to the screen center. 0 is the horizontal center.", new AcceptableValueRange<float>(-366f, 373f)));
            PositionY = Config.Bind("Position", "Position Y", 200f, new ConfigDescription("Marker status text Y position relative to the screen center. 0 is the vertical center.", new AcceptableValueRange<float>(-258f, 237f)));

            // The controller is created before the change handlers are attached, so any handler
            // that fires can already reach it.
            Controller = new TeleportRayController();
            // Changing the host's setting pushes the new value to clients at once, instead of
            // waiting for the next Tick to notice the change.
            AllowClients.SettingChanged += delegate { TeleportPermission.ForceRefresh(); };

            // Only disabling has an immediate effect here. Re-enabling is picked up by the runner
            // on its next Update.
            TeleportRayEnabled.SettingChanged += delegate
            {
                if (!TeleportRayEnabled.Value)
                {
                    Controller?.DisableSystem();
                }
            };

            // The controller and the HUD label both get the new color, so the ray and the text
            // stay the same color.
            RayColor.SettingChanged += delegate
            {
                Controller?.RefreshConfiguredColor();
                MarkerTeleportHud.RefreshColor();
            };
            MarkerStatusUIEnabled.SettingChanged += delegate
            {
                MarkerTeleportHud.Update();
            };

            PositionX.SettingChanged += delegate
            {
                MarkerTeleportHud.RefreshPosition();
            };

            PositionY.SettingChanged += delegate
            {
                MarkerTeleportHud.RefreshPosition();
            };

            // The runner is created on the first scene load rather than in Awake, and every later
            // load resets state.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Clears controller and HUD state on every load, because the old label belongs to the
        /// unloaded scene's HUD hierarchy.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Controller?.ResetForWorldTransition("scene changed");
            MarkerTeleportHud.Reset();

            // Unity's null check also treats a destroyed runner as null, so one would be
            // recreated. DontDestroyOnLoad keeps it alive across scene loads otherwise.
            if (runnerObject == null)
            {
                runnerObject = new GameObject("TeleportRay_Runner");
                runnerObject.AddComponent<TeleportRayRunner>();
                DontDestroyOnLoad(runnerObject);
            }
        }
    }

    /// <summary>
    /// The per-frame driver for the whole plugin. It lives on a DontDestroyOnLoad object, so it
    /// runs in every scene.
    /// </summary>
    public class TeleportRayRunner : MonoBehaviour
    {
        private void Update()
        {
            // Runs before the checks below so that Allowed reflects network changes made in this
            // frame.
            TeleportPermission.Tick();
            // When the system is turned off, the controller is shut down silently every frame and
            // the HUD call hides the label.
            if (Plugin.TeleportRayEnabled == null || !Plugin.TeleportRayEnabled.Value)
            {
                Plugin.Controller?.DisableSystemSilently();
                MarkerTeleportHud.Update();
                return;
            }

            // Clients stay locked out until the host's permission arrives, and the host can revoke
            // it at any time.
            if (!TeleportPermission.Allowed)
            {
                Plugin.Controller?.DisableSystemSilently();
                MarkerTeleportHud.Update();
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Each key is tested separately, so several actions can fire in one frame. They
                // run in this order: curve, straight, marker B, marker A, reset.
                if (WasPressed(keyboard, Plugin.CurveTeleportKey))
                {
                    Plugin.Controller?.ToggleCurveTeleport();
                }
                if (WasPressed(keyboard, Plugin.StraightTeleportKey))
                {
                    Plugin.Controller?.ToggleStraightTeleport();
                }
                if (WasPressed(keyboard, Plugin.MarkerTeleportBKey))
                {
                    Plugin.Controller?.ToggleMarkerTeleport(true);
                }
                if (WasPressed(keyboard, Plugin.MarkerTeleportKey))
                {
                    Plugin.Controller?.ToggleMarkerTeleport(false);
                }
                if (WasPressed(keyboard, Plugin.ResetMarkerTeleportKey))
                {
                    Plugin.Controller?.ResetMarkerTeleport();
                }
            }

            // Only reached when the system is enabled and allowed, so the controller never ticks
            // while locked out.
            Plugin.Controller?.Tick(Time.deltaTime);
            MarkerTeleportHud.Update();
        }

        /// <summary>
        /// Returns true only on the frame the bound key goes down. Binding a key to Key.None
        /// switches that action off.
        /// </summary>
        private static bool WasPressed(Keyboard keyboard, ConfigEntry<Key> entry)
        {
            if (keyboard == null || entry == null || entry.Value == Key.None)
            {
                return false;
            }

            var control = keyboard[entry.Value];
            return control != null && control.wasPressedThisFrame;
        }
    }

    /// <summary>
    /// Owns the one marker status label. The label is created lazily because the HUD objects it
    /// attaches to exist only in some scenes.
    /// </summary>
    internal static class MarkerTeleportHud
    {
        /// <summary>
        /// The last color applied, so RefreshColor skips re-parsing when the configured color has
        /// not changed.
        /// </summary>
        private static string lastColorHex = "";
        private static GameObject counterObject;
        private static TextMeshProUGUI textObject;
        private static bool initialized;

        public static void Update()
        {
            // Unity's null check catches objects destroyed with a scene, and clearing the flag
            // makes the next visible frame rebuild the label.
            if (counterObject == null || textObject == null)
            {
                counterObject = null;
                textObject = null;
                initialized = false;
            }

            // The label is hidden, never destroyed, when the UI option, the system or the
            // permission is off.
            if (Plugin.MarkerStatusUIEnabled == null || !Plugin.MarkerStatusUIEnabled.Value ||
                Plugin.TeleportRayEnabled == null || !Plugin.TeleportRayEnabled.Value ||
                !TeleportPermission.Allowed)
            {
                if (counterObject != null) counterObject.SetActive(false);
                return;
            }

            // Initialize sets initialized only on success. A missing HUD path means it is retried
            // every frame until the HUD appears.
            if (!initialized) Initialize();
            if (counterObject == null || textObject == null) return;

            counterObject.SetActive(true);

            // For example, with only marker A placed, the label reads "MARKER: A / --".
            string a = Plugin.Controller != null && Plugin.Controller.HasMarkerA ? "A" : "--";
            string b = Plugin.Controller != null && Plugin.Controller.HasMarkerB ? "B" : "--";
            textObject.text = $"MARKER: {a} / {b}";

            RefreshColor();
        }

        /// <summary>
        /// Builds the label under the in-game HUD and copies its font from the value counter's
        /// text. It returns early, leaving the HUD uninitialized, if any object it needs is
        /// missing.
        /// </summary>
        private static void Initialize()
        {
            GameObject hud = GameObject.Find("/Systems/UI/Canvas/IngamePlayerHUD");
            if (hud == null) return;

            GameObject valueCounter = GameObject.Find("/Systems/UI/Canvas/IngamePlayerHUD/BottomMiddle/ValueCounter");
            if (valueCounter == null) return;

            var reference = valueCounter.GetComponentInChildren<TextMeshProUGUI>(true);
            if (reference == null) return;

            Canvas canvas = hud.GetComponentInParent<Canvas>();
            if (canvas == null) return;

            // Pointer events reach the drag handler only if the canvas has a GraphicRaycaster, so
            // one is added when absent.
            if (canvas.GetComponent<GraphicRaycaster>() == null) canvas.gameObject.AddComponent<GraphicRaycaster>();

            counterObject = new GameObject("TeleportRay_MarkerStatus", typeof(RectTransform));
            counterObject.transform.SetParent(hud.transform, false);

            RectTransform rt = counterObject.GetComponent<RectTransform>();
            // Center anchors and pivot make anchoredPosition an offset from the screen center,
            // which matches what the Position X/Y settings describe.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(170f, 40f);

            textObject = counterObject.AddComponent<TextMeshProUGUI>();
            CopyStyle(reference, textObject);

            // A child that stretches over the whole label and catches pointer input, since the
            // text itself is made non-raycastable in CopyStyle.
            GameObject dragArea = new GameObject("TeleportRay_MarkerStatus_DragArea", typeof(RectTransform));
            dragArea.transform.SetParent(counterObject.transform, false);

            RectTransform dragRect = dragArea.GetComponent<RectTransform>();
            dragRect.anchorMin = Vector2.zero;
            dragRect.anchorMax = Vector2.one;
            dragRect.offsetMin = Vector2.zero;
            dragRect.offsetMax = Vector2.zero;

            Image image = dragArea.AddComponent<Image>();
            // Fully transparent, yet still a raycast target, so it can be dragged without being
            // seen.
            image.color = new Color(0, 0, 0, 0);
            image.raycastTarget = true;
            MarkerTeleportDragUI drag = dragArea.AddComponent<MarkerTeleportDragUI>();
            drag.Initialize(rt, canvas);

            RefreshPosition();
            RefreshColor();
            initialized = true;
        }

        /// <summary>
        /// Borrows the font, material and outline from the game's counter text so the label matches
        /// the HUD, then applies its own size, alignment and starting text.
        /// </summary>
        private static void CopyStyle(TextMeshProUGUI source, TextMeshProUGUI target)
        {
            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.spriteAsset = source.spriteAsset;
            target.outlineColor = source.outlineColor;
            target.outlineWidth = source.outlineWidth;
            target.fontStyle = source.fontStyle;
            target.fontSize = 20f;
            target.alignment = TextAlignmentOptions.TopLeft;
            target.enableWordWrapping = false;
            target.raycastTarget = false;
            target.text = "MARKER: -- / --";
        }

        /// <summary>
        /// The 380/250 fallbacks apply only when the config entries are not bound.
        /// </summary>
        public static void RefreshPosition()
        {
            if (counterObject == null) return;

            RectTransform rect = counterObject.GetComponent<RectTransform>();
            if (rect == null) return;

            rect.anchoredPosition = new Vector2(
                Plugin.PositionX?.Value ?? 380f,
                Plugin.PositionY?.Value ?? 250f
            );
        }

        /// <summary>
        /// Assigning the entries clamps the values to their ranges and raises SettingChanged.
        /// RefreshPosition then snaps the label to the stored value, so a drag past the limits
        /// springs back.
        /// </summary>
        private static void SavePosition(Vector2 position)
        {
            if (Plugin.PositionX != null) Plugin.PositionX.Value = position.x;
            if (Plugin.PositionY != null) Plugin.PositionY.Value = position.y;

            try
            {
                Plugin.ConfigFile?.Save();
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning("TeleportRay: Failed to save marker UI position: " + e);
            }
        }

        /// <summary>
        /// Parses the configured hex only when it differs from the last one applied.
        /// </summary>
        public static void RefreshColor()
        {
            if (textObject == null) return;

            string hex = Plugin.RayColor?.Value ?? "#00F0FF";
            if (hex == lastColorHex) return;
            // An unparsable string falls back to the same cyan as the default hex.
            if (!ColorUtility.TryParseHtmlString(hex, out Color color)) color = new Color(0f, 0.94f, 1f, 1f);
            textObject.color = color;
            lastColorHex = hex;
        }

        /// <summary>
        /// Called on scene load. It destroys the label and forgets the cached color, so the label
        /// built in the next scene gets its color applied.
        /// </summary>
        public static void Reset()
        {
            if (counterObject != null) Object.Destroy(counterObject);
            counterObject = null;
            textObject = null;
            initialized = false;
            lastColorHex = "";
        }

        /// <summary>
        /// Sits on the transparent drag area and moves the label's RectTransform, which it gets
        /// through Initialize.
        /// </summary>
        private sealed class MarkerTeleportDragUI : MonoBehaviour, IPointerDownHandler, IDragHandler, IEndDragHandler
        {
            private RectTransform rect;
            private Canvas canvas;

            internal void Initialize(RectTransform targetRect, Canvas targetCanvas)
            {
                rect = targetRect;
                canvas = targetCanvas;
            }

            public void OnPointerDown(PointerEventData eventData)
            {
            }

            public void OnDrag(PointerEventData eventData)
            {
                if (rect == null || canvas == null) return;
                // Pointer deltas are in screen pixels. Dividing by the canvas scale turns them
                // into canvas units, so a 10-pixel drag at scale 2 moves the label 5 units. A
                // non-positive scale is treated as 1.
                float scaleFactor = canvas.scaleFactor > 0f
                    ? canvas.scaleFactor
                    : 1f;
                rect.anchoredPosition += eventData.delta / scaleFactor;
            }

            /// <summary>
            /// The position is saved only once the drag ends, not on every move.
            /// </summary>
            public void OnEndDrag(PointerEventData eventData)
            {
                if (rect != null) MarkerTeleportHud.SavePosition(rect.anchoredPosition);
            }
        }
    }
}
