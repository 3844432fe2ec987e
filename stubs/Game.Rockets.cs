// Stand-in for the game's railcannon, rocket launcher and cannonball: only the members the
// plug-in and the tests use; a body does only the game's work that a patch's result rests on.
using UnityEngine;
using UnityEngine.UI;

public class Railcannon : MonoBehaviour
{
    private bool zooming;
    private CameraController cc;

    private void Update() { }

    private void OnDisable() { }
}

public class RocketLauncher : MonoBehaviour
{
    public int variation;
    public AudioSource currentTimerTickSound;
    public Rigidbody cannonball;
    private float cbCharge;
    private RectTransform timerArm;
    private Image[] variationColorables;
    private float[] colorablesTransparencies;
    private AudioSource chargeSound;
    private AudioSource aud;
    private bool firingNapalm;
    private Rigidbody napalmProjectile;
    private AudioSource[] napalmMuzzleFlashSounds;
    private Image timerMeter;

    private void Update() { }

    public void ShootCannonball()
    {
        Transform cam = MonoSingleton<CameraController>.Instance.transform;
        Rigidbody ball = Instantiate(cannonball, cam.position + cam.forward, cam.rotation);
        ball.velocity = cam.forward * 150f;
        ball.GetComponent<Cannonball>().sourceWeapon = MonoSingleton<GunControl>.Instance.currentWeapon;
    }

    public void ShootNapalm()
    {
        Transform cam = MonoSingleton<CameraController>.Instance.transform;
        Rigidbody oil = Instantiate(napalmProjectile, cam.position + cam.forward, cam.rotation);
        oil.velocity = cam.forward * 150f;
        MonoSingleton<WeaponCharges>.Instance.rocketNapalmFuel -= 0.015f;
    }
}

public class Cannonball : MonoBehaviour
{
    public GameObject sourceWeapon;
    public float damage;
    public bool launched;
    private Rigidbody rb;

    private void FixedUpdate() { }
}
