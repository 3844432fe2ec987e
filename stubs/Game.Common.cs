// Stand-in for the game's shared classes that the plug-in uses: singletons, input, the camera,
// charges, layers, custom gravity and gibs. Only the members the plug-in, the example and the
// tests use; a body does only the game's work that a patch's result rests on.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    static T instance;

    // The live one in the scene, found when first asked for.
    public static T Instance
    {
        get
        {
            if (instance == null) instance = FindObjectsOfType<T>().FirstOrDefault();
            return instance;
        }
        protected set => instance = value;
    }
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public bool majorUsed;

    // A level starts: this is the run's stats manager.
    private void Awake() => Instance = this;
}

public class GunControl : MonoSingleton<GunControl>
{
    public bool activated = true;
    public GameObject currentWeapon;
}

public class WeaponIdentifier : MonoBehaviour
{
    public float delay;
}

public class WeaponCharges : MonoSingleton<WeaponCharges>
{
    public float rev1charge;
    public float naiMagnetCharge;
    public float rocketNapalmFuel;
}

public class GameStateManager : MonoSingleton<GameStateManager>
{
    public bool PlayerInputLocked;
}

public class InputActionState
{
    int pressFrame = -1;

    public bool IsPressed { get; private set; }
    public bool WasPerformedThisFrame => IsPressed && Time.frameCount == pressFrame;

    // The host's hand on the button: a press counts as performed in the next frame run.
    public void Press()
    {
        if (!IsPressed) pressFrame = Time.frameCount + 1;
        IsPressed = true;
    }

    public void Release() => IsPressed = false;
}

public class PlayerInput
{
    public InputActionState Fire2 = new InputActionState();
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource = new PlayerInput();
    public bool cheatMenuCombo;

    public bool PerformingCheatMenuCombo() => cheatMenuCombo;
}

public class CameraController : MonoSingleton<CameraController>
{
    public float defaultFov = 90f;
    public float cameraShaking;

    public void Zoom(float amount) => GetComponent<Camera>().fieldOfView = amount;
    public Vector3 GetDefaultPos() => transform.position;
    public void CameraShake(float shakeAmount) => cameraShaking += shakeAmount;
}

public class CameraFrustumTargeter : MonoSingleton<CameraFrustumTargeter>
{
    public Collider CurrentTarget;
    public bool IsAutoAimed;
    public Vector3 CurrentTargetAimPosition;

    public Vector3 GetAimDirectionFrom(Vector3 position) => (CurrentTargetAimPosition - position).normalized;
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public Rigidbody rb;
}

public enum LMD { Environment }

public static class LayerMaskDefaults
{
    // The environment is on layer 8.
    public static LayerMask Get(LMD lmd) => 1 << 8;
}

public static class PhysicsExtensions
{
    class Gravity
    {
        public Vector3 Vector;
        public bool Custom;
    }

    static readonly ConditionalWeakTable<Rigidbody, Gravity> Bodies = new ConditionalWeakTable<Rigidbody, Gravity>();

    public static void SetCustomGravity(this Rigidbody rb, Vector3 gravity) => Bodies.GetOrCreateValue(rb).Vector = gravity;
    public static void SetCustomGravityMode(this Rigidbody rb, bool custom) => Bodies.GetOrCreateValue(rb).Custom = custom;

    // A body's own gravity when it has one, else the world's.
    public static Vector3 GetGravityVector(this Rigidbody rb) =>
        Bodies.TryGetValue(rb, out Gravity g) && g.Custom ? g.Vector : Physics.gravity;
}

public static class SceneHelper
{
    // Spawns count environment gibs of the given size.
    public static void CreateEnviroGibs(Vector3 position, float size, int count)
    {
        for (int i = 0; i < count; i++)
            new GameObject("EnviroGib").transform.localScale = Vector3.one * size;
    }
}
