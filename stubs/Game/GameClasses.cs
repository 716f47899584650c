// Stand-in for the game's own classes: the player avatar and its tumble, the player controller, the
// game director's player list and SemiFunc's level and input checks.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public PhotonView photonView;
    private PlayerTumble tumble;
    private bool isTumbling;

    // The avatar's view and tumble are components on its own object, added before it.
    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        tumble = GetComponent<PlayerTumble>();
    }

    internal void SetTumbling(bool value) => isTumbling = value;
}

public class PlayerTumble : MonoBehaviour
{
    private bool isTumbling;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        bool changed = this.isTumbling != isTumbling;
        this.isTumbling = isTumbling;
        PlayerAvatar avatar = GetComponent<PlayerAvatar>();
        if (avatar == null) return;
        avatar.SetTumbling(isTumbling);
        if (changed && avatar == PlayerAvatar.instance)
            Console.WriteLine(isTumbling ? "[Game] the local avatar falls over" : "[Game] the local avatar stands up");
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public float tumbleInputDisableTimer;
    public bool Crouching;
}

public class GameDirector
{
    public static GameDirector instance;

    /// <summary>Every player in the level, the local one included.</summary>
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
}

public enum InputKey { Jump }

public static class SemiFunc
{
    /// <summary>Set by the game when it enters a menu level; false in a game level.</summary>
    public static bool menuLevel;

    public static bool MenuLevel() => menuLevel;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    // The game's default binding: Jump is Space.
    public static bool InputDown(InputKey key) => key == InputKey.Jump && Input.GetKeyDown(KeyCode.Space);
}
