/*
 * A thrown networked explosive that acts as a timed grenade, a proximity mine or a deployable
 * shield, depending on flags in its ExplosiveData. Initialize sets the fuse and throw velocity,
 * and the server then drives all timing in Update. Update either deploys the shield, arms and
 * scans the mine, or detonates the grenade. Server-side outcomes (deploy, explode, break) are
 * broadcast through Everyone RPCs that handle visuals and sound locally, and explode and break
 * then despawn the object. Shields take damage through TakeDamage or TakeHitServerRpc until their
 * health runs out.
 */
using UnityEngine;
using Unity.Netcode;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(NetworkObject))]
public class NetworkExplosive : NetworkBehaviour
{
    public ExplosiveData data;
    private bool _isArmed = false;
    private bool _hasExploded = false;
    /// <summary>
    /// Counts down from data.fuseTime: the fuse for grenades, the arming delay for mines, and the
    /// deploy delay for shields.
    /// </summary>
    private float _timer;
    private float _shieldHealth;
    
    // Fields for deployment
    private bool _isDeployed = false;
    private Quaternion _deployedRotation;
    /// <summary>
    /// Time.time before which an armed mine skips its proximity scan.
    /// </summary>
    private float _nextMineScanTime = 0f;

    public void Initialize(ExplosiveData expData, Vector3 initialVelocity)
    {
        data = expData;
        _timer = data.fuseTime;

        if (data != null && data.isShield)
        {
            _shieldHealth = data.damage; // We map 'damage' to shield health limit
            // Only the horizontal part of the throw sets facing, e.g. velocity (3,5,4) gives
            // (0.6,0,0.8) and the shield faces (-0.6,0,-0.8), back toward the thrower.
            Vector3 spawnDir = new Vector3(initialVelocity.x, 0, initialVelocity.z).normalized;
            if (spawnDir.sqrMagnitude > 0.001f)
            {
                _deployedRotation = Quaternion.LookRotation(-spawnDir);
            }
            else
            {
                _deployedRotation = Quaternion.identity;
            }
        }

        Rigidbody rb = GetComponent<Rigidbody>();

        // Apply the throw velocity
        rb.linearVelocity = initialVelocity;

        // Add some tumbling so it looks cool while flying
        rb.angularVelocity = new Vector3(
            Random.Range(-10f, 10f), 
            Random.Range(-10f, 10f), 
            Random.Range(-10f, 10f)
        );
        
        // Tell the clients to sync velocity; the server handles the timer
        if (IsServer)
        {
            // Velocity was already applied locally above, so the RPC only targets non-server
            // peers.
            SyncVelocityClientRpc(initialVelocity);
        }
    }

    /// <summary>
    /// Each client rolls its own random spin, so tumbling can differ between peers; only linear
    /// velocity matches.
    /// </summary>
    [Rpc(SendTo.NotServer)]
    private void SyncVelocityClientRpc(Vector3 initialVelocity)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        rb.linearVelocity = initialVelocity;
        rb.angularVelocity = new Vector3(
            Random.Range(-10f, 10f), 
            Random.Range(-10f, 10f), 
            Random.Range(-10f, 10f)
        );
    }

    void Update()
    {
        // Timers and detonation run only on the server, and stop for good once _hasExploded is
        // set.
        if (!IsServer || _hasExploded || data == null) return;

        if (data.isShield)
        {
            // After deploying, a shield does nothing in Update; it only ends through BreakShield.
            if (!_isDeployed)
            {
                _timer -= Time.deltaTime;
                if (_timer <= 0f)
                {
                    DeployShield();
                }
            }
        }
        else if (!data.isMine)
        {
            // Standard Grenade: Just count down
            _timer -= Time.deltaTime;
            if (_timer <= 0f) Explode();
        }
        else
        {
            // Proximity Mine: Wait for arm time, then scan for enemies
            if (!_isArmed)
            {
                _timer -= Time.deltaTime;
                if (_timer <= 0f)
                {
                    // Once armed, a mine never disarms, and the timer is no longer used.
                    _isArmed = true;
                }
            }
            else
            {
                // Throttle the physics check to save performance
                // Check only 10 times a second instead of 60 times a second
                if (Time.time >= _nextMineScanTime)
                {
                    _nextMineScanTime = Time.time + 0.1f; 

                    // The trigger radius is 40% of the blast, e.g. explosionRadius 10 triggers
                    // within 4 units but damages out to 10.
                    Collider[] hits = Physics.OverlapSphere(transform.position, data.explosionRadius * 0.4f);
                    foreach (var hit in hits)
                    {
                        // The first player or enemy found triggers the mine, whichever side threw
                        // it.
                        if (hit.GetComponentInParent<PlayerCombat>() != null || hit.GetComponentInParent<EnemyAI>() != null)
                        {
                            Explode(); 
                            break;
                        }
                    }
                }
            }
        }
    }

    private void DeployShield()
    {
        _isDeployed = true;

        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // Kinematic stops gravity and collisions from moving the deployed shield.
            rb.isKinematic = true;
        }

        transform.rotation = _deployedRotation;

        // Notify all clients to update their modular visual parts & collider status
        DeployShieldClientRpc(transform.position, _deployedRotation);
    }

    [Rpc(SendTo.Everyone)]
    private void DeployShieldClientRpc(Vector3 pos, Quaternion rot)
    {
        // The server sends its exact pose so every peer's shield ends up in the same place.
        transform.position = pos;
        transform.rotation = rot;
        
        // Ensure rigidbody is locked on clients too
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic = true;
        }
    }

    void Explode()
    {
        // Set first so a later Update or TakeDamage in the same frame cannot run a second time.
        _hasExploded = true; // Prevent double explosions just in case

        // Notify all clients to spawn visual effects
        ExplosionClientRpc(transform.position);

        // --- DAMAGE CALCULATION ---
        Collider[] hitColliders = Physics.OverlapSphere(transform.position, data.explosionRadius);
        // An entity with several colliders would otherwise be damaged once per collider.
        System.Collections.Generic.HashSet<GameObject> damagedEntities = new System.Collections.Generic.HashSet<GameObject>();

        foreach (var hitCollider in hitColliders)
        {
            PlayerCombat victimPlayer = hitCollider.GetComponentInParent<PlayerCombat>();
            EnemyAI victimEnemy = hitCollider.GetComponentInParent<EnemyAI>();

            // Player is checked before enemy, so an object with both components in its parents is
            // treated as a player.
            if (victimPlayer != null)
            {
                if (damagedEntities.Contains(victimPlayer.gameObject)) continue;
                damagedEntities.Add(victimPlayer.gameObject);

                float dist = Vector3.Distance(transform.position, victimPlayer.transform.position);
                // Linear falloff from the center, measured to the victim's root, e.g. damage 100,
                // radius 10, distance 4 gives multiplier 0.6 and 60 damage.
                float multiplier = 1f - Mathf.Clamp01(dist / data.explosionRadius);
                float finalDamage = data.damage * multiplier;
                
                // Hits under the threshold are dropped, e.g. distance 9.6 in that example gives 4
                // damage, which is skipped.
                if (finalDamage > 5f) 
                {
                    victimPlayer.TakeHitServerRpc(finalDamage, data.armorDamage);
                }
            }
            else if (victimEnemy != null)
            {
                if (damagedEntities.Contains(victimEnemy.gameObject)) continue;
                damagedEntities.Add(victimEnemy.gameObject);

                float dist = Vector3.Distance(transform.position, victimEnemy.transform.position);
                float multiplier = 1f - Mathf.Clamp01(dist / data.explosionRadius);
                float finalDamage = data.damage * multiplier;
                
                if (finalDamage > 5f)
                {
                    victimEnemy.TakeDamage(finalDamage, data.armorDamage);
                }
            }
        }

        // Finally, remove the grenade from the network
        GetComponent<NetworkObject>().Despawn(true);
    }

    [Rpc(SendTo.Everyone)]
    private void ExplosionClientRpc(Vector3 pos)
    {
        // Uses the profile's environment volume, falling back to full volume when no profile is
        // loaded.
        float finalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
        
        if (data.explosionVfxPrefab != null)
        {
            GameObject vfx = Instantiate(data.explosionVfxPrefab, pos, Quaternion.identity);
            ExplosionFX fxScript = vfx.GetComponent<ExplosionFX>();
            
            if (fxScript != null)
            {
                fxScript.PlayEffect(data.explosionSound, finalVol);
            }
            else
            {
                // Without an ExplosionFX, the effect object is cleaned up on a fixed timer and
                // sound is played separately.
                Destroy(vfx, 3f);
                PlaySoundOnly(pos, finalVol);
            }
        }
        else
        {
            PlaySoundOnly(pos, finalVol);
        }

        // Hide the mesh instantly
        Renderer rend = GetComponentInChildren<Renderer>();
        // The mesh is hidden right away on every peer, since the networked object itself is
        // despawned by the server.
        if (rend) rend.enabled = false;
    }

    private void PlaySoundOnly(Vector3 pos, float vol)
    {
        if (data.explosionSound == null) return;

        // A temporary 3D audio object, so the sound plays at the blast point and is not tied to
        // this object.
        GameObject soundObj = new GameObject("ExplosionSound");
        soundObj.transform.position = pos;
        AudioSource aud = soundObj.AddComponent<AudioSource>();
        aud.spatialBlend = 1f;
        aud.maxDistance = 50f;
        aud.PlayOneShot(data.explosionSound, vol);
        // Kept alive just past the clip length so PlayOneShot finishes before it is destroyed.
        Destroy(soundObj, data.explosionSound.length + 0.1f);
    }

    public void TakeDamage(float damage)
    {
        // Only server-side, live shields take damage, and grenades and mines ignore it.
        if (!IsServer || _hasExploded || data == null || !data.isShield) return;
        
        _shieldHealth -= damage;
        
        if (_shieldHealth <= 0f)
        {
            BreakShield();
        }
    }

    /// <summary>
    /// Lets non-server callers damage the shield, and armorDamage is accepted but not passed on.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void TakeHitServerRpc(float damage, int armorDamage)
    {
        TakeDamage(damage);
    }

    private void BreakShield()
    {
        // Reuses the exploded flag to stop Update and further damage.
        _hasExploded = true;
        
        // Notify all clients to spawn visual effects
        BreakShieldClientRpc(transform.position);

        // Remove the shield from the network
        GetComponent<NetworkObject>().Despawn(true);
    }

    [Rpc(SendTo.Everyone)]
    private void BreakShieldClientRpc(Vector3 pos)
    {
        if (data.explosionVfxPrefab != null)
        {
            Instantiate(data.explosionVfxPrefab, pos, Quaternion.identity);
        }
        if (data.explosionSound != null)
        {
            // Unlike PlaySoundOnly, this uses Unity's one-shot helper, which creates and cleans up
            // its own audio object.
            float finalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            AudioSource.PlayClipAtPoint(data.explosionSound, pos, finalVol);
        }
    }
}
