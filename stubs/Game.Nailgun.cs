// Stand-in for the game's nailgun, its nails and its jumpstart plugs (zappers): only the members
// the plug-in and the tests use; a body does only the game's work that a patch's result rests on.
using UnityEngine;

public class Nailgun : MonoBehaviour
{
    public int variation;
    public bool altVersion;
    public GameObject nail;
    public GameObject heatedNail;
    public GameObject magnet;
    public GameObject muzzleFlash2;
    public Zapper zapper;
    public Transform zapperAttachTransform;
    public Transform[] shootPoints;
    public AudioSource magnetShotSound;
    private bool canShoot;
    private bool burnOut;
    private float heatUp;
    private float currentSpread;
    private GunControl gc;
    private WeaponCharges wc;
    private WeaponIdentifier wid;
    private CameraController cc;
    private CameraFrustumTargeter targeter;
    private string[] projectileVariationTypes;
    private Zapper currentZapper;

    private void Update() { }

    public void ShootMagnet()
    {
        magnetShotSound.Play();
        Instantiate(magnet, cc.transform.position, cc.transform.rotation);
    }

    public void Shoot() => Fire(burnOut ? heatedNail : nail);

    public void SuperSaw() => Fire(heatedNail);

    public void ShootZapper() => currentZapper = Instantiate(zapper, cc.GetDefaultPos(), cc.transform.rotation);

    private void Fire(GameObject prefab)
    {
        Transform cam = cc.transform;
        GameObject shot = Instantiate(prefab, cam.position + cam.forward, cam.rotation);
        shot.GetComponent<Rigidbody>().velocity = cam.forward * 200f;
    }
}

public class Nail : MonoBehaviour
{
    public GameObject sourceWeapon;
    public string weaponType;
    public int multiHitAmount = 1;

    // The game looks for a wall to bounce off here; the stand-in has none to find.
    public void ForceCheckSawbladeRicochet() { }
}

public class Zapper : MonoBehaviour
{
    public bool attached;
    public float charge;
    public Transform lineStartTransform;
    public Rigidbody connectedRB;
    public GameObject sourceWeapon;

    // An attached plug charges by the second.
    private void Update()
    {
        if (attached) charge += Time.deltaTime;
    }

    public void Break(bool successful) => Destroy(gameObject);
}
