// Stand-in for the game's classes that the plugin uses: the player, the round and the HUD.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerDead, isInsideFactory, isInElevator, isInHangarShipRoom;
        public Camera gameplayCamera;

        public void TeleportPlayer(Vector3 pos) => transform.position = pos;

        public void ResetPlayerBloodObjects()
        {
        }
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public readonly List<string> tips = new List<string>();

    private void Awake() => Instance = this;

    /// <summary>
    /// This stub records and prints the tip and ignores isWarning, useSave and prefsKey, while the
    /// game shows it on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey)
    {
        tips.Add(headerText + ": " + bodyText);
        Console.WriteLine("tip: " + tips[tips.Count - 1]);
    }
}
