/*
 * Holds the local player's teleport aiming: a curved or straight ray drawn with a LineRenderer, a
 * circle at its target, and two stored markers, A and B. A ray key shows its ray, and a second
 * press of the same key sends the target through TeleportPermission.RequestTeleport; while a ray
 * is shown, each Tick redraws it from the gameplay camera. A marker key stores the player's spot
 * on its first press and teleports there on later presses until ResetMarkerTeleport or
 * ResetForWorldTransition clears it. The line objects are created on the first draw and destroyed
 * only by ResetForWorldTransition.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TeleportRay
{
    public class TeleportRayController
    {
        /// <summary>
        /// The arc simulates 80 steps of 0.05 s at 15 units/s, 4 s of flight; aimed level from 1.6
        /// units up with the default gravity, it lands roughly 8.6 units ahead, where 1.6 = 4.9 t²
        /// at t ≈ 0.57 s.
        /// </summary>
        private const float CurveSpeed = 15f;
        private const float CurveStep = 0.05f;
        private const int CurveSegments = 80;
        private const float CircleRadius = 0.5f;
        private const int CircleSegments = 24;
        // Keeps the Straight Teleport target off the surface that the ray hit.
        private const float SurfaceOffset = 0.5f;

        /// <summary>
        /// A saved spot, together with the player's location flags at the moment it was placed.
        /// </summary>
        private struct Marker
        {
            public Vector3 Position;
            public bool Inside, Elevator, Ship;
        }

        private LineRenderer rayLine;
        private LineRenderer circleLine;
        private Color color;
        private bool curveActive;
        private bool straightActive;
        private bool hasTarget;
        private Vector3 target;
        /// <summary>
        /// null means the marker is not placed.
        /// </summary>
        private Marker? markerA;
        private Marker? markerB;

        public TeleportRayController()
        {
            // Only sets the color here, as no line exists yet.
            RefreshConfiguredColor();
        }

        public bool HasMarkerA => markerA.HasValue;

        public bool HasMarkerB => markerB.HasValue;

        public void ToggleCurveTeleport()
        {
            Toggle(true);
        }

        public void ToggleStraightTeleport()
        {
            Toggle(false);
        }

        public void ToggleMarkerTeleport(bool isMarkerB)
        {
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player == null) return;

            Marker? marker = isMarkerB ? markerB : markerA;
            if (marker.HasValue)
            {
                // Returns with the flags the marker was placed with, not the player's current ones.
                TeleportPermission.RequestTeleport(marker.Value.Position, marker.Value.Inside, marker.Value.Elevator, marker.Value.Ship);
                return;
            }

            Marker placed = new Marker { Position = player.transform.position, Inside = player.isInsideFactory, Elevator = player.isInElevator, Ship = player.isInHangarShipRoom };
            if (isMarkerB) markerB = placed;
            else markerA = placed;
        }

        /// <summary>
        /// Also hides any shown ray; the line objects are kept for reuse.
        /// </summary>
        public void ResetMarkerTeleport()
        {
            HideRays();
            markerA = null;
            markerB = null;
        }

        public void Tick(float deltaTime)
        {
            // Redraws the shown ray on each call so it follows the camera; with both rays hidden
            // it does nothing.
            if (curveActive || straightActive) UpdateRay();
        }

        public void DisableSystem()
        {
            DisableSystemSilently();
            // The tip appears even when no ray was shown.
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("TeleportRay", "TeleportRay is disabled.", false, false, "LC_Tip1");
        }

        public void DisableSystemSilently()
        {
            // Markers stay placed; only a shown ray is hidden.
            if (curveActive || straightActive) HideRays();
        }

        public void RefreshConfiguredColor()
        {
            // A missing setting uses #00F0FF; text that cannot be parsed falls back to (0, 0.94,
            // 1), the same color, since 0xF0 / 255 ≈ 0.94.
            if (!ColorUtility.TryParseHtmlString(Plugin.RayColor?.Value ?? "#00F0FF", out color)) color = new Color(0f, 0.94f, 1f, 1f);
            // Existing lines are recolored at once; lines made later take the color in CreateLine.
            foreach (LineRenderer line in new[] { rayLine, circleLine })
            {
                if (line == null) continue;
                line.startColor = color;
                line.endColor = color;
            }
        }

        public void ResetForWorldTransition(string reason)
        {
            HideRays();
            // The line objects are destroyed and the fields nulled, so the next draw makes fresh
            // ones through CreateLine.
            if (rayLine != null) Object.Destroy(rayLine.gameObject);
            if (circleLine != null) Object.Destroy(circleLine.gameObject);
            rayLine = null;
            circleLine = null;
            markerA = null;
            markerB = null;
            Plugin.Log?.LogInfo("TeleportRay reset: " + reason);
        }

        private void Toggle(bool curve)
        {
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player == null) return;

            // A second press of the shown ray's key teleports; a press of the other key switches rays.
            if (curve ? curveActive : straightActive)
            {
                // hasTarget has to be read before HideRays clears it; a curve that hit nothing
                // only hides on the second press.
                bool teleport = hasTarget;
                HideRays();
                // Unlike a marker teleport, this passes the player's current inside, elevator and
                // ship flags.
                if (teleport) TeleportPermission.RequestTeleport(target, player.isInsideFactory, player.isInElevator, player.isInHangarShipRoom);
                return;
            }

            HideRays();
            curveActive = curve;
            straightActive = !curve;
            // The ray is drawn at once rather than on the next Tick.
            UpdateRay();
        }

        private void HideRays()
        {
            curveActive = false;
            straightActive = false;
            hasTarget = false;
            if (rayLine != null) rayLine.gameObject.SetActive(false);
            if (circleLine != null) circleLine.gameObject.SetActive(false);
        }

        private void UpdateRay()
        {
            Camera camera = StartOfRound.Instance?.localPlayerController?.gameplayCamera;
            if (camera == null)
            {
                // Without a camera both rays are switched off, so Tick stops drawing until a key
                // shows a ray again.
                HideRays();
                return;
            }

            Vector3 origin = camera.transform.position;
            Vector3 direction = camera.transform.forward;
            List<Vector3> points = new List<Vector3> { origin };
            // Facing back along the ray is the circle's orientation when the straight ray hits
            // nothing.
            Vector3 normal = direction * -1f;
            hasTarget = false;

            if (straightActive)
            {
                float distance = Plugin.StraightTeleportDistance.Value;
                // The straight ray always has a target: the hit pulled back 0.5 along the ray, or
                // the point at full distance; aiming (0, 0, 1) from (0, 1.6, 0) gives (0, 1.6,
                // 19.5) at the wall if the distance setting reaches 20.
                hasTarget = true;
                if (Physics.Raycast(origin, direction, out RaycastHit hit, distance))
                {
                    target = hit.point - direction * SurfaceOffset;
                    normal = hit.normal;
                }
                else target = origin + direction * distance;
                points.Add(target);
            }
            else
            {
                // A throw arc: each step moves along the velocity, which gravity bends downwards.
                Vector3 position = origin;
                Vector3 velocity = direction * CurveSpeed;
                for (int i = 0; i < CurveSegments && !hasTarget; i++)
                {
                    Vector3 next = position + velocity * CurveStep;
                    velocity += Physics.gravity * CurveStep;
                    Vector3 step = next - position;
                    // Each segment is raycast on its own; a hit cuts the segment at the surface,
                    // makes that point the target and ends the loop, while 80 misses leave no
                    // target and no circle.
                    if (Physics.Raycast(position, step, out RaycastHit hit, step.magnitude))
                    {
                        next = hit.point;
                        normal = hit.normal;
                        target = hit.point;
                        hasTarget = true;
                    }
                    points.Add(next);
                    position = next;
                }
            }

            if (rayLine == null) rayLine = CreateLine("TeleportRay_Ray", 0.03f);
            if (circleLine == null) circleLine = CreateLine("TeleportRay_Circle", 0.02f);
            // The name tells which ray is shown, and the console state report prints it.
            rayLine.gameObject.name = curveActive ? "TeleportRay_CurveRay" : "TeleportRay_StraightRay";
            // positionCount is set first so SetPositions fills exactly the new points.
            rayLine.positionCount = points.Count;
            rayLine.SetPositions(points.ToArray());
            rayLine.gameObject.SetActive(true);

            circleLine.gameObject.SetActive(hasTarget);
            if (!hasTarget) return;

            // Two axes perpendicular to the surface normal span the circle's plane.
            Vector3 side = Vector3.Cross(normal, System.Math.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.forward).normalized;
            Vector3 other = Vector3.Cross(normal, side);
            // One extra point repeats the first at angle 2π, closing the loop.
            Vector3[] circle = new Vector3[CircleSegments + 1];
            for (int i = 0; i <= CircleSegments; i++)
            {
                float angle = 2f * System.MathF.PI * i / CircleSegments;
                // Each point is lifted 0.02 along the normal so the circle sits just off the
                // surface.
                circle[i] = target + normal * 0.02f + (side * System.MathF.Cos(angle) + other * System.MathF.Sin(angle)) * CircleRadius;
            }
            circleLine.positionCount = circle.Length;
            circleLine.SetPositions(circle);
        }

        private LineRenderer CreateLine(string name, float width)
        {
            GameObject lineObject = new GameObject(name);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.widthMultiplier = width;
            line.startColor = color;
            line.endColor = color;
            return line;
        }
    }
}
