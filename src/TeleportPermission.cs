/*
 * Gates TeleportRay on the host's permission and carries client teleports to the host for
 * approval, using three named messages over Unity Netcode's custom messaging. Tick runs every
 * frame. When the NetworkManager changes or starts listening, it re-registers the handlers and
 * clears state. The host then rebroadcasts its setting whenever it changes, while a client polls
 * until it has an answer and times out stale requests. A client's RequestTeleport sends an id and
 * a target; the host checks them in ReceiveRequest and answers with that id. ReceiveResponse
 * applies the stored target only when the id matches, and the host skips the round trip and
 * applies its own teleports directly.
 */
using System;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TeleportRay
{
    internal static class TeleportPermission
    {
        /// <summary>
        /// Message names shared by host and clients; they must match on both sides.
        /// </summary>
        private const string PermissionMessage = "lanvarix.teleportray.permission";
        private const string RequestMessage = "lanvarix.teleportray.teleport.request";
        private const string ResponseMessage = "lanvarix.teleportray.teleport.response";
        /// <summary>
        /// The NetworkManager the handlers were registered on, compared each Tick with the current
        /// singleton.
        /// </summary>
        private static NetworkManager registered;
        private static bool handlersRegistered;
        private static bool wasListening;
        /// <summary>
        /// known means an answer has come from the host; allowed holds that answer.
        /// </summary>
        private static bool known;
        private static bool allowed;
        /// <summary>
        /// nextQuery spaces client queries 2 seconds apart, and firstQueryTime is when waiting
        /// began, used for the 7-second warning.
        /// </summary>
        private static float nextQuery;
        private static float firstQueryTime;
        private static bool warnedNoResponse;
        /// <summary>
        /// Ids count up with each request, so a late reply to an older request fails the match in
        /// ReceiveResponse.
        /// </summary>
        private static uint nextId;
        private static uint pendingId;
        private static Vector3 pendingPosition;
        /// <summary>
        /// The inside, elevator and ship flags are kept only on the client and are not sent; they
        /// are reapplied when approval comes back.
        /// </summary>
        private static bool pendingInside, pendingElevator, pendingShip;
        private static float pendingUntil;
        private static bool pending;
        /// <summary>
        /// Starts false, so a host whose setting is true broadcasts on its first listening Tick.
        /// </summary>
        private static bool lastHostSetting;
        /// <summary>
        /// The host is always allowed. A client is allowed only once the host has answered yes.
        /// </summary>
        public static bool Allowed => registered != null && registered.IsListening &&
                                      (registered.IsServer || (known && allowed));

        /// <summary>
        /// Broadcasts only when running as host; on a client this does nothing.
        /// </summary>
        public static void ForceRefresh()
        {
            if (registered != null && registered.IsServer) Broadcast();
        }

        public static void Tick()
        {
            NetworkManager current = NetworkManager.Singleton;
            bool listening = current != null && current.IsListening;
            // A new manager, or one that has just started listening, drops the old handlers and
            // all cached permission and pending state.
            if (current != registered || (!wasListening && listening))
            {
                if (registered != null && handlersRegistered)
                {
                    try
                    {
                        registered.CustomMessagingManager.UnregisterNamedMessageHandler(PermissionMessage);
                        registered.CustomMessagingManager.UnregisterNamedMessageHandler(RequestMessage);
                        registered.CustomMessagingManager.UnregisterNamedMessageHandler(ResponseMessage);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log?.LogWarning("Unregister permission handlers: " + e);
                    }
                }

                registered = current;
                handlersRegistered = false;
                known = false;
                allowed = false;
                pending = false;
                nextQuery = 0;
                firstQueryTime = Time.unscaledTime;
                warnedNoResponse = false;
            }

            wasListening = listening;
            if (!listening) return;

            // If registration throws, the rest of Tick is skipped and registration is tried again
            // next frame.
            if (!handlersRegistered)
            {
                try
                {
                    CustomMessagingManager m = current.CustomMessagingManager;
                    m.RegisterNamedMessageHandler(PermissionMessage, ReceivePermission);
                    m.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
                    m.RegisterNamedMessageHandler(ResponseMessage, ReceiveResponse);
                    handlersRegistered = true;
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("Permission registration: " + e);
                    return;
                }
            }

            if (current.IsServer)
            {
                bool setting = Plugin.AllowClients.Value;
                if (setting != lastHostSetting)
                {
                    lastHostSetting = setting;
                    Broadcast();
                }
            }
            else if (!known && Time.unscaledTime >= nextQuery)
            {
                // Repeats every 2 seconds until a reply sets known.
                nextQuery = Time.unscaledTime + 2f;
                SendPermissionQuery();
            }

            // Warns once per connection if no answer has come 7 seconds after the state was reset.
            if (!current.IsServer && !known && !warnedNoResponse && Time.unscaledTime - firstQueryTime > 7f)
            {
                warnedNoResponse = true;
                Notify("Host permission has not been received. TeleportRay remains disabled.");
            }

            // A request left unanswered for 5 seconds is dropped, so a new one can be sent.
            if (pending && Time.unscaledTime > pendingUntil)
            {
                pending = false;
                Notify("Teleport request timed out. Host approval was not received.");
            }
        }

        private static void SendPermissionQuery()
        {
            if (registered == null || !registered.IsListening || registered.IsServer) return;

            using FastBufferWriter writer = new FastBufferWriter(1, Allocator.Temp);

            // The byte's value is ignored; the host answers any message on this channel from a
            // connected client with its current setting.
            byte request = 0;

            writer.WriteValueSafe(ref request);

            registered.CustomMessagingManager.SendNamedMessage(PermissionMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void SendPermission(ulong recipient, bool state)
        {
            if (registered == null || !registered.IsListening) return;
            using FastBufferWriter writer = new FastBufferWriter(1, Allocator.Temp);
            byte value = state ? (byte)1 : (byte)0;
            writer.WriteValueSafe(ref value);
            registered.CustomMessagingManager.SendNamedMessage(PermissionMessage, recipient, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// The host's own client id is skipped, because the host is always allowed.
        /// </summary>
        private static void Broadcast()
        {
            if (registered == null || !registered.IsServer || !registered.IsListening) return;
            foreach (ulong client in registered.ConnectedClientsIds)
                if (client != registered.LocalClientId) SendPermission(client, Plugin.AllowClients.Value);
        }

        /// <summary>
        /// Handles both directions. On the host, any message is a query; on a client, it is the
        /// host's answer, taken only from the server id.
        /// </summary>
        private static void ReceivePermission(ulong sender, FastBufferReader reader)
        {
            if (registered == null || !registered.IsListening) return;
            reader.ReadValueSafe(out byte stateByte);
            if (registered.IsServer)
            {
                if (!registered.ConnectedClients.ContainsKey(sender)) return;
                SendPermission(sender, Plugin.AllowClients.Value);
                return;
            }

            if (sender != NetworkManager.ServerClientId) return;
            bool newValue = stateByte != 0;
            // Shows a tip only for the first answer or for a change, not for repeated identical
            // broadcasts.
            if (!known || newValue != allowed) Notify(newValue ? "Host permission granted. TeleportRay is available." : "Host permission denied. TeleportRay is disabled.");

            known = true;
            allowed = newValue;
            // A revocation cancels any pending request and shuts the controller down.
            if (!allowed)
            {
                pending = false;
                Plugin.Controller?.DisableSystemSilently();
            }
        }

        /// <summary>
        /// The host teleports immediately. A client sends a request and waits, with at most one
        /// request outstanding.
        /// </summary>
        public static void RequestTeleport(Vector3 target, bool inside, bool elevator, bool ship)
        {
            if (!Allowed || registered == null)
            {
                Notify("TeleportRay: Host permission is required.");
                return;
            }

            if (registered.IsServer)
            {
                Apply(target, inside, elevator, ship);
                return;
            }

            if (pending)
            {
                Notify("Waiting for host approval.");
                return;
            }

            pending = true;
            pendingId = ++nextId;
            pendingPosition = target;
            pendingInside = inside;
            pendingElevator = elevator;
            pendingShip = ship;
            pendingUntil = Time.unscaledTime + 5f;
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp);
            // The payload is the request id followed by the target position.
            writer.WriteValueSafe(ref pendingId);
            writer.WriteValueSafe(ref target);
            registered.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// The host checks a client request and always replies with the same id and a one-byte
        /// verdict, where 1 means approved.
        /// </summary>
        private static void ReceiveRequest(ulong sender, FastBufferReader reader)
        {
            if (registered == null || !registered.IsServer || !registered.IsListening) return;
            reader.ReadValueSafe(out uint id);
            reader.ReadValueSafe(out Vector3 target);
            // Rejects the request if clients are disallowed, the sender is not connected, or any
            // coordinate is NaN or infinite.
            bool ok = Plugin.AllowClients.Value && registered.ConnectedClients.ContainsKey(sender) &&
                      !float.IsNaN(target.x) && !float.IsNaN(target.y) && !float.IsNaN(target.z) &&
                      !float.IsInfinity(target.x) && !float.IsInfinity(target.y) && !float.IsInfinity(target.z);
            if (ok)
            {
                PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
                PlayerControllerB senderPlayer = null;
                if (players != null)
                    foreach (PlayerControllerB player in players)
                        if (player != null && player.actualClientId == sender)
                        {
                            senderPlayer = player;
                            break;
                        }

                // The sender must have a live player within 1005 units of the target, checked
                // against the host's copy of that player's position.
                ok = senderPlayer != null && !senderPlayer.isPlayerDead &&
                     Vector3.Distance(senderPlayer.transform.position, target) <= 1005f;
            }

            using FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp);
            writer.WriteValueSafe(ref id);
            byte value = ok ? (byte)1 : (byte)0;
            writer.WriteValueSafe(ref value);
            registered.CustomMessagingManager.SendNamedMessage(ResponseMessage, sender, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void ReceiveResponse(ulong sender, FastBufferReader reader)
        {
            if (registered == null || registered.IsServer || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out uint id);
            reader.ReadValueSafe(out byte allowedState);
            // Replies that do not match the pending id, or arrive with nothing pending, are
            // ignored.
            if (!pending || id != pendingId) return;
            pending = false;
            // Allowed is checked again, so an approval arriving after the permission was revoked
            // does not teleport.
            if (allowedState == 1 && Allowed) Apply(pendingPosition, pendingInside, pendingElevator, pendingShip);
            else Notify("Host rejected the teleport request.");
        }

        /// <summary>
        /// Moves the local player and then sets the inside, elevator and ship flags. It does
        /// nothing if the player is dead or missing.
        /// </summary>
        private static void Apply(Vector3 target, bool inside, bool elevator, bool ship)
        {
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player == null || player.isPlayerDead) return;
            player.TeleportPlayer(target);
            player.ResetPlayerBloodObjects();
            player.isInsideFactory = inside;
            player.isInElevator = elevator;
            player.isInHangarShipRoom = ship;
        }

        /// <summary>
        /// Shows the message as a HUD tip when the HUD exists; otherwise the message is dropped.
        /// </summary>
        private static void Notify(string message)
        {
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("TeleportRay", message, false, false, "LC_Tip1");
        }
    }
}
