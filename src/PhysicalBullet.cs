/*
 * A client- or server-side bullet moved by hand each frame: Setup fixes its direction, speed, drop
 * and hit payload, and Update steps it under gravity, raycasting each step so fast shots cannot
 * skip through thin colliders. On a hit, HandleHit applies damage only on the server, then spawns
 * blood or surface decals and a 3D impact sound locally. Layer masks and the trail material are
 * static and built once, then shared by every bullet. The bullet grows from zero size over 40 ms
 * and is destroyed on impact or after 5 seconds.
 */
using UnityEngine;
using Unity.Netcode;

public class PhysicalBullet : MonoBehaviour
{
    /// <summary>
    /// The -1 values mark "not looked up yet"; Awake fills each one at most once for all bullets.
    /// </summary>
    private static int _ignoreRaycastLayer = -1;
    private static int _decalLayer = -1;
    private static int _bulletIgnoreMask = -1;
    private static int _envHitMask = -1;

    private Vector3 _dir;
    private float _speed;
    private float _drop;
    private float _damage;
    private int _armorPenetration;
    
        private GameObject _decalPrefab;
    
        private float _decalScale;
    
        private GameObject _bloodPrefab;
    
        private float _bloodScale;
    
        private bool _isServer;
    
        private GameObject _shooter; 
    
        private AudioClip _hitFlesh;
    
        private AudioClip _hitEnv;
    
    
    private Vector3 _velocity;
    private Vector3 _lastPos;
    private float _timeAlive = 0f;

    private float _maxVisualScale = 1f;
    private float _maxTrailWidth = 0.1f;
    private TrailRenderer _trail;

    private static Material _sharedTrailMaterial;

    void Awake()
    {
        if (_ignoreRaycastLayer == -1)
            _ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
        if (_decalLayer == -1)
            _decalLayer = LayerMask.NameToLayer("Decal");

        if (_bulletIgnoreMask == -1)
        {
            int lootLayer = LayerMask.NameToLayer("Loot");
            int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
            int decalLayer = LayerMask.NameToLayer("Decal");
            // Everything except the Loot, Ignore Raycast and Decal layers, so a bullet never hits
            // pickups, other bullets (which sit on Ignore Raycast) or its own decals.
            _bulletIgnoreMask = ~((1 << lootLayer) | (1 << ignoreRaycastLayer) | (1 << decalLayer));
        }

        if (_envHitMask == -1)
        {
            int lootLayer = LayerMask.NameToLayer("Loot");
            int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
            int decalLayer = LayerMask.NameToLayer("Decal");
            int enemyLayer = LayerMask.NameToLayer("Enemy");
            // The same mask with Enemy removed too, so blood and decal rays land on the world
            // behind an enemy rather than on its body.
            _envHitMask = ~((1 << lootLayer) | (1 << ignoreRaycastLayer) | (1 << decalLayer) | (1 << enemyLayer));
        }
    }

    public void Setup(Vector3 dir, float speed, float drop, float damage, int armorPenetration, GameObject decalPrefab, float decalScale, GameObject bloodPrefab, float bloodScale, float bulletScale, bool isServer, GameObject shooter, AudioClip hitFlesh, AudioClip hitEnv)
    {
        _dir = dir.normalized;
        _speed = speed;
        _drop = drop;
        _damage = damage;
        _armorPenetration = armorPenetration;
        _decalPrefab = decalPrefab;
        _decalScale = decalScale;
        _bloodPrefab = bloodPrefab;
        
        _bloodScale = bloodScale;
        
        _isServer = isServer;
        _shooter = shooter;
        _hitFlesh = hitFlesh;
        _hitEnv = hitEnv;

        // Putting the bullet on Ignore Raycast keeps the flight rays of other bullets from hitting
        // it.
        if (_ignoreRaycastLayer != -1)
            gameObject.layer = _ignoreRaycastLayer;

        // Установка финального скейла пули в соответствии со статами (bulletScale = 1.0 -> 0.45м, bulletScale = 0.5 -> 0.225м)
        _maxVisualScale = bulletScale * 0.45f;
        // For bulletScale 1.0 the trail head reaches 0.45 × 4.5 = 2.025.
        _maxTrailWidth = _maxVisualScale * 4.5f; // Ширина следа эластично подстраивается под размер пули

        // Стартуем с нуля для плавного эффекта спавна (исключает вспышки спавна в руку)
        transform.localScale = Vector3.zero;

        // Velocity is kept separately from the direction so gravity can bend it in Update while
        // _dir stays the launch direction.
        _velocity = _dir * _speed;
        _lastPos = transform.position;

        CreateTrail();
        Destroy(gameObject, 5f); // Таймаут жизни пули (если ни во что не попала)
    }

    private void CreateTrail()
    {
        _trail = GetComponent<TrailRenderer>();
        // A new trail sits on a child, so at a hit it can be detached and fade out by itself.
        if (_trail == null)
        {
            GameObject trailObj = new GameObject("BulletTrail");
            trailObj.transform.SetParent(transform, false);
            _trail = trailObj.AddComponent<TrailRenderer>();
        }

        // The trail starts at zero head width; Update widens it along with the bullet.
        _trail.time = 0.25f; // Время жизни светящегося следа за хвостом пули
        _trail.startWidth = 0f;
        _trail.endWidth = 0.01f;
        _trail.minVertexDistance = 0.05f;

        // One material is created and shared by every bullet's trail, rather than one per shot.
        if (_sharedTrailMaterial == null)
            _sharedTrailMaterial = new Material(Shader.Find("Sprites/Default"));
        _trail.material = _sharedTrailMaterial;

        // Премиальный однотонный голубой градиент с плавной прозрачностью
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[] { 
                new GradientColorKey(new Color(0.75f, 1.0f, 1.0f), 0.0f), // Ярко-голубой ореол ядра
                new GradientColorKey(new Color(0.0f, 0.85f, 1.0f), 0.25f), // Чистый неоновый голубой
                new GradientColorKey(new Color(0.1f, 0.2f, 0.9f), 1.0f) // Глубокий насыщенный синий
            },
            new GradientAlphaKey[] { 
                new GradientAlphaKey(1.0f, 0.0f), // Сочный начальный блеск
                new GradientAlphaKey(0.9f, 0.4f), 
                new GradientAlphaKey(0.0f, 1.0f) // Плавное полное растворение вдали
            }
        );
        _trail.colorGradient = grad;
    }

    void Update()
    {
        // For example, 20 ms after Setup scaleProgress is 0.5, so the bullet and its trail head
        // are half their final size.
        _timeAlive += Time.deltaTime;

        // 1. Масштабирование пули от 0 до 100% за 40 миллисекунд
        float scaleProgress = Mathf.Clamp01(_timeAlive / 0.04f);
        float currentThickness = _maxVisualScale * scaleProgress;
        
        // Эластичное растяжение вдоль оси полёта пропорционально скорости (баллистическая вытянутость)
        float zStretch = Mathf.Clamp(_speed / 45f, 2f, 6f);
        transform.localScale = new Vector3(currentThickness, currentThickness, currentThickness * zStretch);

        if (_trail != null)
        {
            _trail.startWidth = _maxTrailWidth * scaleProgress;
        }

        // 2. Полёт и гравитация
        _velocity.y -= _drop * Time.deltaTime;

        // The ray covers exactly the distance moved this frame, so anything crossed between two
        // frames is still hit.
        Vector3 nextPos = transform.position + _velocity * Time.deltaTime;
        Vector3 step = nextPos - transform.position;
        float stepDist = step.magnitude;

        RaycastHit hit;
        if (Physics.Raycast(transform.position, step.normalized, out hit, stepDist, _bulletIgnoreMask, QueryTriggerInteraction.Ignore))
        {
            // A ray that hits the shooter's own collider is ignored and the bullet moves on, so a
            // shot does not stop on the player who fired it.
            if (hit.collider.gameObject != _shooter)
            {
                HandleHit(hit);
                if (_trail != null)
                {
            // The trail is unparented before the bullet is destroyed so it stays in place and
            // fades out, removing itself once it is empty.
            _trail.transform.SetParent(null);
            _trail.autodestruct = true;
                }
                Destroy(gameObject);
                return;
            }
        }

        transform.position = nextPos;
        // Facing the velocity makes the stretched z axis follow the arc as gravity bends it.
        transform.rotation = Quaternion.LookRotation(_velocity);
        _lastPos = transform.position;
    }
    private void HandleHit(RaycastHit hit)
    {
        // Both components are looked up on the parents of the hit collider, so any child collider
        // of a player or enemy counts as flesh.
        PlayerCombat pc = hit.collider.GetComponentInParent<PlayerCombat>();
        EnemyAI enemy = hit.collider.GetComponentInParent<EnemyAI>();

        bool isFlesh = (pc != null || enemy != null);

        // 1. Урон (сервер)
        if (_isServer)
        {
            // A player component wins over an enemy one when both are present. Clients still get
            // the visuals and sound below but deal no damage.
            if (pc != null) pc.TakeHitServerRpc(_damage, _armorPenetration);
            else if (enemy != null) enemy.TakeDamage(_damage, _armorPenetration);
        }

        // 2. Спавн декалей (брызги крови + под ногами)
        if (isFlesh)
        {
            SpawnBloodSplatter(hit.point, _velocity.normalized);
            SpawnBloodUnder(hit.point);
        }
        else
        {
            SpawnEnvironmentDecals(hit, _decalPrefab, _decalScale);
        }

        // 3. Спавн сферического звука удара (Пространственное дополнение без AudioListener)
        AudioClip clipToPlay = isFlesh ? _hitFlesh : _hitEnv;
        if (clipToPlay != null)
        {
            GameObject soundGO = new GameObject("BulletHitSound");
            soundGO.transform.position = hit.point;
            AudioSource asrc = soundGO.AddComponent<AudioSource>();
            asrc.spatialBlend = 1.0f; // 3D звук
            asrc.minDistance = 2f;
            asrc.maxDistance = 25f;
            // Применяем среду из EconomyManager
            float volEnv = (EconomyManager.Profile != null) ? EconomyManager.Profile.worldEnvVol : 1.0f;
            asrc.PlayOneShot(clipToPlay, volEnv);
            // The temporary sound object is removed 0.1 s after the clip would end.
            Destroy(soundGO, clipToPlay.length + 0.1f);
        }
    }

    private void SpawnBloodSplatter(Vector3 origin, Vector3 bulletDir)
    {
        if (_bloodPrefab == null) return;
        // The integer overload excludes the upper bound, so 1 to 3 splatters are cast.
        int count = Random.Range(1, 4);

        for (int i = 0; i < count; i++)
        {
            // Расчет вектора брызг вперёд по полёту пули + растрата вбок + вниз
            Vector3 splatterDir = Vector3.Lerp(bulletDir, Vector3.down, Random.Range(0.2f, 0.8f));
            splatterDir.x += Random.Range(-0.5f, 0.5f);
            splatterDir.z += Random.Range(-0.5f, 0.5f);

            RaycastHit hit;
            if (Physics.Raycast(origin, splatterDir.normalized, out hit, 5f, _envHitMask, QueryTriggerInteraction.Ignore))
            {
                // Rays that end on a player are dropped so blood decals are not stuck onto
                // players.
                if (hit.collider.GetComponentInParent<PlayerCombat>() == null)
                {
                    PlaceDecal(_bloodPrefab, hit.point, hit.normal, _bloodScale * Random.Range(0.7f, 1.3f), hit.transform);
                }
            }
        }
    }

    private void SpawnBloodUnder(Vector3 hitPoint)
    {
        if (_bloodPrefab == null) return;
        RaycastHit hit;
        // The ray starts 0.5 m above the hit and runs 4 m down, so it finds ground up to 3.5 m
        // below the wound; this pool is drawn larger than the splatters.
        if (Physics.Raycast(hitPoint + Vector3.up * 0.5f, Vector3.down, out hit, 4f, _envHitMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<PlayerCombat>() == null)
            {
                PlaceDecal(_bloodPrefab, hit.point, hit.normal, _bloodScale * Random.Range(1.2f, 1.6f), hit.transform);
            }
        }
    }

    private void SpawnEnvironmentDecals(RaycastHit originalHit, GameObject prefab, float baseScale)
    {
        if (prefab == null) return;
        int count = Random.Range(1, 4);

        // The first decal always goes at the exact hit point; the loop then adds 0 to 2 more near
        // it.
        PlaceDecal(prefab, originalHit.point, originalHit.normal, baseScale * Random.Range(0.8f, 1.2f), originalHit.transform);

        for (int i = 1; i < count; i++)
        {
            Vector3 normal = originalHit.normal;
            // Tangent and bitangent span the hit surface. For a floor or ceiling the cross product
            // with up is near zero, so right is used instead.
            Vector3 tangent = Vector3.Cross(normal, Vector3.up);
            if (tangent.sqrMagnitude < 0.01f) tangent = Vector3.Cross(normal, Vector3.right);
            Vector3 bitangent = Vector3.Cross(normal, tangent);

            Vector3 randomOffset = tangent * Random.Range(-0.3f, 0.3f) + bitangent * Random.Range(-0.3f, 0.3f);
            // Each extra decal starts from a point up to 0.3 m away along the surface and 0.2 m
            // off it, and the 0.4 m ray back toward the surface misses when the offset runs past
            // an edge, so no decal floats in the air.
            Vector3 checkOrigin = originalHit.point + normal * 0.2f + randomOffset;

            RaycastHit cascadeHit;
            if (Physics.Raycast(checkOrigin, -normal, out cascadeHit, 0.4f, _envHitMask, QueryTriggerInteraction.Ignore))
            {
                if (cascadeHit.collider.GetComponentInParent<PlayerCombat>() == null)
                {
                    PlaceDecal(prefab, cascadeHit.point, cascadeHit.normal, baseScale * Random.Range(0.6f, 1.1f), cascadeHit.transform);
                }
            }
        }
    }

    private void PlaceDecal(GameObject prefab, Vector3 point, Vector3 normal, float scale, Transform hitTransform)
    {
        if (_decalLayer != -1)
        {
            // Only colliders on the Decal layer within 0.15 m are checked; if one carries
            // DecalLife its lifetime is renewed and no new decal is placed, so repeated hits on
            // one spot do not pile up decals.
            Collider[] areaCheck = Physics.OverlapSphere(point, 0.15f, (1 << _decalLayer));
            if (areaCheck.Length > 0)
            {
                foreach (Collider col in areaCheck)
                {
                    DecalLife ex = col.GetComponent<DecalLife>();
                    if (ex != null) { ex.ResetLifetime(); return; }
                }
            }
        }

        // A small push of 5 to 15 mm off the surface keeps the decal from z-fighting with it.
        Vector3 offsetPos = point + normal * Random.Range(0.005f, 0.015f);
        // The decal faces into the surface and gets a random spin about the normal so repeats look
        // different.
        Quaternion rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0, 0, Random.Range(0f, 360f));
        GameObject decal = Instantiate(prefab, offsetPos, rotation);
        decal.transform.localScale = new Vector3(scale, scale, scale);

        // Parenting to the hit object keeps the decal on it if that object moves; SetParent keeps
        // the decal's world placement.
        if (hitTransform != null) decal.transform.SetParent(hitTransform);
    }
}
