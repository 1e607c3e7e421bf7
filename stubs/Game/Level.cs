// Stand-in for the game's level objects (Assembly-CSharp): enemies, players, valuables and the
// directors that list them. Private fields keep the names the game gives them.
#pragma warning disable CS0414 // private fields that the game reads elsewhere, here read by Mappy through reflection
using System.Collections.Generic;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public GameObject EnemyParent;

    private void Awake() => Instance = this;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public Difficulty difficulty;
    public GameObject EnableObject;
    private Enemy Enemy;

    private void Awake() => Enemy = GetComponentInChildren<Enemy>(true);
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    private EnemyRigidbody Rigidbody;
    private EnemyHealth Health;

    private void Awake()
    {
        Rigidbody = GetComponentInChildren<EnemyRigidbody>(true);
        Health = GetComponent<EnemyHealth>();
    }
}

public class EnemyHealth : MonoBehaviour
{
    private bool dead;

    public void Death() => dead = true;
}

public class EnemyRigidbody : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
    private bool isLocal;
    private bool isDisabled;
    private bool deadSet;
    private PlayerDeathHead playerDeathHead;

    public void Spawn(bool local, PlayerDeathHead head)
    {
        isLocal = local;
        playerDeathHead = head;
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
        GameDirector.instance.PlayerList.Add(this);
    }

    // The body is gone; what is left is the head.
    public void PlayerDeath()
    {
        deadSet = true;
        isDisabled = true;
        playerAvatarVisuals.gameObject.SetActive(false);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerDeathHead : MonoBehaviour
{
    public MapCustom mapCustom;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();

    private void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    private bool discovered;

    public void Discover() => discovered = true;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new();

    private void Awake() => instance = this;
}

// Which kind of level is running: run, shop, arena or lobby.
public static class SemiFunc
{
    /// <summary>
    /// The level kind here is a plain field the host sets, where the game works it out from the
    /// level that is running.
    /// </summary>
    public static string Level = "run";

    public static bool RunIsShop() => Level == "shop";
    public static bool RunIsArena() => Level == "arena";
    public static bool RunIsLobby() => Level == "lobby";
}
