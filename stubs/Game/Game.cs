// Plain stand-in for the game's own types: just the state and behaviour the plug-in reads.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool IsAI;
    public bool IsDead;
    public CharacterCamera CharacterCamera;
    public TargetingSystem TargetingSystem;
    public CharacterVisuals Visuals;

    public Vector3 CenterPosition => transform.position + Vector3.up;
}

public class TargetingSystem
{
    public Character LockedCharacter;
}

public class CharacterVisuals : MonoBehaviour
{
}

public class CharacterManager
{
    public static CharacterManager Instance;

    public readonly Dictionary<int, Character> Characters = new Dictionary<int, Character>();
}

public class PlayerSystem
{
    public Character ControlledCharacter;
}

public class Lobby
{
    public readonly List<PlayerSystem> LocalPlayers = new List<PlayerSystem>();

    public PlayerSystem GetLocalPlayer(int index) => index >= 0 && index < LocalPlayers.Count ? LocalPlayers[index] : null;
}

public static class Global
{
    public static Camera MainCamera;
    public static Lobby Lobby;
}

// Who owns the mouse and keyboard, and whether that player's keyboard control is on.
public static class ControlsInput
{
    private static int s_mouseOwner = -1;

    public static bool KeyboardControlEnabled { get; private set; }

    public static int GetMouseOwner() => s_mouseOwner;

    public static void DisableKeyboardControl(int playerId)
    {
        if (playerId == s_mouseOwner)
            KeyboardControlEnabled = false;
    }

    public static void AssignMouseKeyboardToPlayer(int playerId)
    {
        s_mouseOwner = playerId;
        KeyboardControlEnabled = true;
    }
}

public class CharacterCamera : MonoBehaviour
{
    public Camera CameraScript;
    public Transform LookAtTransform;
    public Character Character;

    // Back behind the character, looking at its centre.
    public void SetCameraBehindPlayer()
    {
        Transform body = Character.transform;
        transform.position = body.position - body.forward * 4f + Vector3.up * 2.5f;
        transform.rotation = Quaternion.LookRotation(Character.CenterPosition - transform.position);
    }
}

public class CameraShaker : MonoBehaviour
{
}

public static class TransformExtensions
{
    // Back to the parent's pose, and to scale one when asked.
    public static void ResetLocal(this Transform transform, bool resetScale)
    {
        if (transform.parent != null)
        {
            transform.position = transform.parent.position;
            transform.rotation = transform.parent.rotation;
        }
        else
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
        }
        if (resetScale)
            transform.localScale = Vector3.one;
    }
}
