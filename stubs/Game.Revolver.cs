// Stand-in for the game's revolver, its beams and coins: only the members the plug-in, the
// example and the tests use; a body does only the game's work that a patch's result rests on.
using UnityEngine;

public class Revolver : MonoBehaviour
{
    public int gunVariation;
    public bool altVersion;
    public float pierceShotCharge;
    public bool twirlRecovery;
    public Transform twirlBone;
    public GameObject chargeEffect;
    public GameObject revolverBeamSuper;
    public GameObject coin;
    public GunControl gc;
    private bool chargingPierce;
    private bool shootReady;
    private bool gunReady;
    private AudioSource ceaud;
    private Light celight;
    private WeaponIdentifier wid;
    private WeaponCharges wc;
    private Quaternion twirlPose;
    private float cePitch;

    private void Start()
    {
        if (twirlBone != null) twirlPose = twirlBone.localRotation;
        if (ceaud != null) cePitch = ceaud.pitch;
    }

    // The game sets the crackle's pitch each frame and its animation poses the bone before
    // LateUpdate, so neither keeps what the last frame added.
    private void Update()
    {
        if (ceaud != null) ceaud.pitch = cePitch;
    }

    private void LateUpdate()
    {
        if (twirlBone != null) twirlBone.localRotation = twirlPose;
    }

    public void Shoot(int shotType = 1)
    {
        // The super shot fires a clone of its beam prefab.
        if (shotType != 2) return;
        GameObject beam = Instantiate(revolverBeamSuper, transform.position, transform.rotation);
        beam.GetComponent<RevolverBeam>().gunVariation = gunVariation;
    }

    private void ThrowCoin()
    {
        Transform cam = Camera.main.transform;
        Coin thrown = Instantiate(coin, cam.position + cam.forward, cam.rotation).GetComponent<Coin>();
        thrown.sourceWeapon = gc.currentWeapon;
        thrown.rb.velocity = cam.forward * 20f + Vector3.up * 15f;
    }
}

public class RevolverBeam : MonoBehaviour
{
    public enum BeamType { Revolver, Railgun, Enemy }

    public BeamType beamType;
    public int gunVariation;
    public float damage;
    public float enemyDamageOverride;
    public int bulletForce;
    public int ricochetAmount;

    private void Start() => ExecuteHits();

    // Its hits knock environment gibs loose: the more damage, the bigger and the more.
    private void ExecuteHits() => SceneHelper.CreateEnviroGibs(transform.position, damage, Mathf.RoundToInt(damage * 10f));
}

public class Coin : MonoBehaviour
{
    public GameObject sourceWeapon;
    public Rigidbody rb;
    public bool shot;
    public float power;
    public int ricochets;
    public GameObject coinHitSound;
    public bool tracked;

    private void Start() => tracked = true;

    private void Update() { }

    public void UntrackCoin() => tracked = false;
}

public class CoinCollector : MonoBehaviour
{
    public GameObject coin;
}
