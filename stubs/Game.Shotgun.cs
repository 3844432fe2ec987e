// Stand-in for the game's shotgun, its cores (grenades) and chainsaws: only the members the
// plug-in and the tests use; a body does only the game's work that a patch's result rests on.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Shotgun : MonoBehaviour
{
    public int variation;
    public Image sliderFill;
    public GameObject grenade;
    public Chainsaw chainsaw;
    public Transform[] shootPoints;
    private bool charging;
    private float grenadeForce;
    private Vector3 grenadeVector;
    private Slider chargeSlider;
    private AudioSource tempChargeSound;
    private AudioSource gunAud;
    private List<Chainsaw> currentChainsaws = new List<Chainsaw>();
    private GameObject cam;
    private CameraFrustumTargeter targeter;

    private void Update() { }

    private void OnDisable() { }

    public void ShootSinks()
    {
        GameObject core = Instantiate(grenade, transform.position, transform.rotation);
        core.GetComponent<Rigidbody>().velocity = grenadeVector * (grenadeForce + 10f);
    }

    public void ShootSaw(bool noSaw)
    {
        if (noSaw) return;
        foreach (Transform point in shootPoints)
        {
            Chainsaw saw = Instantiate(chainsaw, point.position, point.rotation);
            saw.GetComponent<Rigidbody>().velocity = point.forward * (grenadeForce + 10f) * 1.5f;
            currentChainsaws.Add(saw);
        }
    }
}

public class Chainsaw : MonoBehaviour { }

public class Explosion : MonoBehaviour
{
    public float damage;
}

public class Grenade : MonoBehaviour
{
    public bool rocket;
    public bool frozen;
    public float rocketSpeed;
    public float totalDamageMultiplier = 1f;
    public GameObject explosion;
    private Rigidbody rb;
    private GameObject freezeEffect;

    // A rocket flies forward at its speed; a frozen one holds still.
    private void FixedUpdate()
    {
        if (rocket && rb != null) rb.velocity = frozen ? Vector3.zero : transform.forward * rocketSpeed;
    }

    public void Explode(float sizeMultiplier = 1f)
    {
        GameObject blast = Instantiate(explosion, transform.position, Quaternion.identity);
        blast.transform.localScale = blast.transform.localScale * sizeMultiplier;
        blast.GetComponent<Explosion>().damage *= totalDamageMultiplier;
        Destroy(gameObject);
    }
}
