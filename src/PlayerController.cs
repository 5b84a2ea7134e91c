/*
 * Drives the locally owned networked player. Each frame the owner reads mouse and keyboard, turns
 * the body for yaw and moves the CharacterController with smoothed horizontal velocity, gravity,
 * stamina and a raycast-checked vault. In LateUpdate it places a child camera with crouch height,
 * lean, tilt, head bob, flinch and pitch. Non-owners return early from both Update and LateUpdate,
 * and OnNetworkSpawn sets up the references and camera only for the owner, so the per-frame
 * methods depend on it having run. Pitch lives in _verticalRotation and reaches only the camera,
 * while yaw turns the whole transform; ApplyRecoil feeds both.
 */
using UnityEngine;
using Unity.Netcode;

[RequireComponent(typeof(CharacterController))]
public class PlayerController : NetworkBehaviour
{
    [Header("Movement Speeds (Set by Skin)")]
    public float walkSpeed = 3f;
    public float sprintSpeed = 4.5f;
    public float crouchSpeed = 1.5f;
    /// <summary>
    /// Both slowdowns stack: walking backward and sideways gives 3 * 0.75 * 0.85 = 1.9125 before
    /// the health and combat multipliers.
    /// </summary>
    public float strafeSlowdown = 0.85f;
    public float backwardSlowdown = 0.75f;

    [Header("Physics (Auto-scaled)")]
    public float gravity = -12f;
    /// <summary>
    /// Overwritten by ApplySkinMetrics; HandleTacticalCamera halves it for the collider while
    /// crouching.
    /// </summary>
    [HideInInspector] public float baseColliderHeight = 2f; 
    [HideInInspector] public float baseColliderRadius = 0.4f;

    [Header("Stamina System (Set by Skin)")]
    public float maxStamina = 100f;
    /// <summary>
    /// Set to maxStamina on spawn and clamped to 0..maxStamina every movement frame.
    /// </summary>
    public float currentStamina; 
    public float staminaDrain = 18f; 
    public float staminaRegen = 12f; 
    public float jumpStaminaCost = 15f; 
    /// <summary>
    /// Set when stamina reaches zero and cleared only once it refills completely, so sprinting
    /// stays blocked for the whole refill, not just until stamina rises above zero.
    /// </summary>
    [HideInInspector] public bool isStaminaExhausted = false;

    [Header("Camera & Look")]
    public float mouseSensitivity = 1.8f;
    /// <summary>
    /// Pitch limit in degrees, applied in both directions to _verticalRotation.
    /// </summary>
    public float upDownRange = 85f; 
    /// <summary>
    /// These are camera heights above the feet, not collider heights; ApplySkinMetrics rewrites
    /// both.
    /// </summary>
    [HideInInspector] public float normalHeight = 1.8f;
    [HideInInspector] public float crouchHeight = 1f;
    
    [Header("Tactical Camera FX")]
    public float leanDistance = 0.4f; 
    public float leanAngle = 12f; 
    
    [Header("Tarkov Camera Sway & Bobbing")]
    public float bobSpeed = 14f; 
    public float bobAmount = 0.06f;
    public float strafeTiltAngle = 2.5f; 
    public float mouseTiltAngle = 1.5f; 
    public float tiltSmoothing = 6f; 

    [Header("--- ИНЕРЦИЯ ТЕЛА ---")]
    [Tooltip("Плавность разгона тела оперативника.")]
    public float accelerationSmooth = 7f;
    [Tooltip("Плавность торможения тела оперативника при остановке.")]
    public float decelerationSmooth = 9f;
    /// <summary>
    /// Horizontal velocity only; _velocity carries the vertical gravity part and is moved in a
    /// separate call.
    /// </summary>
    private Vector3 _currentMoveVelocity;

    /// <summary>
    /// Progress per second, so a vault lasts 1 / 4 = 0.25 s.
    /// </summary>
    private float _vaultSpeed = 4f; 
    private CharacterController _cc;
    private Camera _cam;
    private PlayerCombat _combat;
    private PlayerSoundManager _soundManager;

    private float _verticalRotation;
    private Vector3 _velocity;
    private float _targetHeight;
    private float _currentLeanPos;
    private float _currentLeanRot;
    /// <summary>
    /// Amplitude in degrees of the random camera shake, set on damage and decayed each camera
    /// frame.
    /// </summary>
    private float _flinchIntensity;
    
    public bool isCrouching;
    public bool isSprinting;
    
    private float _bobTimer;
    private float _currentStrafeTilt;
    private float _currentMouseTilt;
    /// <summary>
    /// Captured in Update and read in LateUpdate for the roll tilt; zeroed while a menu is open so
    /// the tilt eases back.
    /// </summary>
    private float _mouseXFrame;
    private float _inputXFrame;

    // Dynamic Footsteps Var
    private float _stepDistanceCounter;
    /// <summary>
    /// XZ position from the previous camera frame, used to measure real ground travel for bob and
    /// footsteps.
    /// </summary>
    private Vector3 _lastFlatPos;
    
    private bool _isVaulting;
    private Vector3 _vaultStartPos;
    private Vector3 _vaultTargetPos;
    private float _vaultProgress;

    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            // References and the camera are created only for the owner, so _cc, _cam and _combat
            // stay null on other clients.
            _cc = GetComponent<CharacterController>();
            _combat = GetComponent<PlayerCombat>();
            _soundManager = GetComponent<PlayerSoundManager>();

            currentStamina = maxStamina; 
            isStaminaExhausted = false;

            // Удаляем все существующие AudioListener на сцене
            var existingListeners = FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
            foreach (var listener in existingListeners)
            {
                // Leaves the camera created below as the only AudioListener in the scene.
                Destroy(listener);
            }

            // Камера и аудио-приемник живут в дочернем объекте игрока
            GameObject unitCamObj = new GameObject("PlayerLocalCamera");
            _cam = unitCamObj.AddComponent<Camera>();
            unitCamObj.AddComponent<AudioListener>();
            // Parenting makes the camera follow the body's position and yaw, so only local pitch
            // and offsets need setting.
            unitCamObj.transform.SetParent(transform); // Родитель - Игрок
            
            // Включаем пост-процессинг URP для камеры игрока
            var urpCamData = unitCamObj.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            urpCamData.renderPostProcessing = true;

            _targetHeight = normalHeight;
            unitCamObj.transform.localPosition = new Vector3(0, _targetHeight, 0);
            // Removed again in OnNetworkDespawn.
            _combat.currentHP.OnValueChanged += OnHealthChanged;

            // Seeding this stops the first camera frame from measuring a jump from the origin as
            // distance travelled.
            _lastFlatPos = new Vector3(transform.position.x, 0, transform.position.z);
            _currentMoveVelocity = Vector3.zero;
        }
    }

    public override void OnNetworkDespawn()
    {
        if (IsOwner && _combat != null)
        {
            _combat.currentHP.OnValueChanged -= OnHealthChanged;
        }
    }

    /// <summary>
    /// Example: height 2, width 1 give collider height 2, radius 0.35 and centre y 1, with camera
    /// heights 1.8 standing and 1 crouched. If called before spawn, _cc is null, so only the fields
    /// change; the height is reapplied every camera frame, but the radius only here.
    /// </summary>
    public void ApplySkinMetrics(float spriteHeight, float spriteWidth)
    {
        baseColliderHeight = spriteHeight;
        baseColliderRadius = spriteWidth * 0.35f; 

        normalHeight = spriteHeight * 0.9f;
        crouchHeight = spriteHeight * 0.5f;

        if (_cc != null)
        {
            _cc.height = baseColliderHeight;
            _cc.radius = baseColliderRadius;
            _cc.center = new Vector3(0, baseColliderHeight / 2f, 0);
        }
    }

    private void OnHealthChanged(float previousValue, float newValue)
    {
        // Only a drop in health flinches; healing leaves the shake alone.
        if (newValue < previousValue) _flinchIntensity = 10f; 
    }

    private void Update()
    {
        if (!IsOwner) return;
        
        // ПРОВЕРКА НА ЭКВАКУАЦИОННЫЙ ЭКРАН: Блокируем мышь и перемещения, когда бойбш ушел в спектаторы
        bool isMatchOver = (_combat != null && PlayerCombat.IsMatchLost.Value);
        bool uiOpen = TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || isMatchOver;

        if (!NetworkMenu.IsGameActive) 
        {
            return; 
        }
        
        // With a menu open, horizontal motion stops at once but gravity still runs, so the player
        // does not hang in the air.
        if (uiOpen)
        {
            _mouseXFrame = 0f;
            _inputXFrame = 0f;
            _currentMoveVelocity = Vector3.zero;
            
            // A small constant downward speed keeps the controller pressed to the ground instead
            // of building speed while standing.
            if (_cc.isGrounded && _velocity.y < 0) _velocity.y = -2f;
            _velocity.y += gravity * Time.deltaTime;
            _cc.Move(_velocity * Time.deltaTime);
            return;
        }
        
        HandleLook();
        HandleMovement();
    }

    private void LateUpdate()
    {
        if (!IsOwner) return;
        if (!NetworkMenu.IsGameActive) return;
        
        // ПЕРЕХВАТЧИК: Если матч проигран, замораживаем всю физику рывков камеры в Late Update!
        bool isMatchOver = (_combat != null && PlayerCombat.IsMatchLost.Value);
        bool uiOpen = TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || isMatchOver;
        
        if (uiOpen) return;
        HandleTacticalCamera();
    }

    private void HandleLook()
    {
        // The profile's mouseSens (saved by both settings screens) wins. The inspector value is
        // used only when no profile is loaded.
        float sens = EconomyManager.Profile != null ? EconomyManager.Profile.mouseSens : mouseSensitivity;
        // Raw axis, so there is no input smoothing; the unscaled value is kept for the mouse tilt.
        _mouseXFrame = Input.GetAxisRaw("Mouse X");
        float mouseX = _mouseXFrame * sens;
        float mouseY = Input.GetAxisRaw("Mouse Y") * sens;
        
        // Aiming halves look speed on both axes.
        if (_combat != null && _combat.isADS)
        {
            mouseX *= 0.5f;
            mouseY *= 0.5f;
        }

        _verticalRotation -= mouseY;
        _verticalRotation = Mathf.Clamp(_verticalRotation, -upDownRange, upDownRange);
        // Only yaw turns the body; pitch is applied to the camera later.
        transform.Rotate(0f, mouseX, 0f);
    }

    /// <summary>
    /// Reads key input, not actual velocity, so it is true even when walking into a wall.
    /// </summary>
    public bool IsMoving()
    {
        return Mathf.Abs(Input.GetAxisRaw("Horizontal")) > 0.01f || Mathf.Abs(Input.GetAxisRaw("Vertical")) > 0.01f;
    }

    private void HandleMovement()
    {
        // The controller is disabled so direct position writes are not blocked by collision. The
        // arc is sin(progress * PI) * 0.4, peaking at 0.4 m halfway through the lerp.
        if (_isVaulting)
        {
            _cc.enabled = false;
            _vaultProgress += Time.deltaTime * _vaultSpeed;
            float height = Mathf.Sin(_vaultProgress * Mathf.PI) * 0.4f;
            Vector3 pos = Vector3.Lerp(_vaultStartPos, _vaultTargetPos, _vaultProgress);
            pos.y += height;
            transform.position = pos;
            
            // The final frame snaps exactly to the target, since progress can overshoot 1.
            if (_vaultProgress >= 1f)
            {
                _isVaulting = false;
                transform.position = _vaultTargetPos;
                _cc.enabled = true;
                _velocity.y = -2f; 
            }
            return;
        }

        // Being downed forces crouch and cancels sprint regardless of keys.
        if (_combat != null && _combat.isDowned.Value)
        {
            isCrouching = true;
            isSprinting = false;
        }
        else
        {
            isCrouching = Input.GetKey(KeyCode.LeftControl);
        }
        
        _inputXFrame = Input.GetAxisRaw("Horizontal");
        float z = Input.GetAxisRaw("Vertical");

        // Normalising keeps diagonals from being faster: (1, 1) becomes about (0.707, 0.707).
        Vector2 input = new Vector2(_inputXFrame, z).normalized;
        
        bool wantsToSprint = Input.GetKey(KeyCode.LeftShift) && z > 0 && !isCrouching && !_combat.isADS && !isStaminaExhausted;
        isSprinting = wantsToSprint && currentStamina > 0 && (_combat == null || !_combat.isDowned.Value);

        // Example: walking forward-right at 20 HP gives 3 * 0.85 * 0.55 = 1.4025, then the combat
        // multiplier and the 1.5 mutator apply.
        float appliedSpeed = isCrouching ? crouchSpeed : (isSprinting ? sprintSpeed : walkSpeed);
        if (z < 0) appliedSpeed *= backwardSlowdown;
        if (Mathf.Abs(_inputXFrame) > 0.1f) appliedSpeed *= strafeSlowdown;

        float currentHP = _combat.currentHP.Value;
        if (currentHP <= 25f)
        {
            appliedSpeed *= 0.55f;
        }
        else if (currentHP <= 50f)
        {
            appliedSpeed *= 0.8f;
        }

        if (_combat != null) appliedSpeed *= _combat.GetSpeedMultiplier();

        if (NetworkMenu.MutatorIncreasedSpeed) appliedSpeed *= 1.5f;

        Vector3 rawInputMove = transform.right * input.x + transform.forward * input.y;
        Vector3 targetMoveVelocity = rawInputMove * appliedSpeed;
        
        // The lerp factor is deltaTime times the rate; at 60 fps with 7 it closes about 12% of the
        // gap each frame.
        float currentSmooth = targetMoveVelocity.sqrMagnitude > 0.01f ? accelerationSmooth : decelerationSmooth;
        _currentMoveVelocity = Vector3.Lerp(_currentMoveVelocity, targetMoveVelocity, Time.deltaTime * currentSmooth);
        
        _cc.Move(_currentMoveVelocity * Time.deltaTime);

        // Stamina drains only while sprinting with direction held. Otherwise it regenerates at
        // full rate when still or crouched, and at 40% while walking, e.g. 12 * 0.4 = 4.8 per
        // second.
        if (isSprinting && rawInputMove.magnitude > 0.1f)
        {
            currentStamina -= staminaDrain * Time.deltaTime;
        }
        else if (currentStamina < maxStamina)
        {
            float regenModifier = (rawInputMove.magnitude < 0.1f || isCrouching) ? 1.0f : 0.4f; 
            currentStamina += staminaRegen * regenModifier * Time.deltaTime;
        }

        currentStamina = Mathf.Clamp(currentStamina, 0, maxStamina);

        if (currentStamina <= 0) isStaminaExhausted = true;
        else if (currentStamina >= maxStamina) isStaminaExhausted = false;

        // Jump never jumps; it only tries a vault. Stamina is checked here and spent in TryVault
        // only if a vault starts.
        if (Input.GetButtonDown("Jump") && currentStamina >= jumpStaminaCost && !isCrouching && !_combat.isADS)
        {
            TryVault();
        }

        // Vertical motion is a second Move after the horizontal one, reusing the grounded reset
        // from the menu path.
        if (_cc.isGrounded && _velocity.y < 0) _velocity.y = -2f;
        _velocity.y += gravity * Time.deltaTime;
        _cc.Move(_velocity * Time.deltaTime);
    }

    private void TryVault()
    {
        // Probes forward 1.5 m from three heights, lowest first. A height whose checks fail moves
        // on to the next, and the first success starts the vault and returns.
        float[] checkHeights = { 0.35f, 0.8f, 1.25f };

        int vaultMask = ~(1 << LayerMask.NameToLayer("Ignore Raycast") | 1 << LayerMask.NameToLayer("Loot") | 1 << LayerMask.NameToLayer("Decal"));

        foreach (float height in checkHeights)
        {
            if (Physics.Raycast(transform.position + Vector3.up * height, transform.forward, out RaycastHit lowHit, 1.5f, vaultMask, QueryTriggerInteraction.Ignore))
            {
                // Characters are not vaultable, so a hit on a player or enemy skips this height.
                if (lowHit.collider.GetComponentInParent<PlayerCombat>() != null || lowHit.collider.GetComponentInParent<EnemyAI>() != null) continue;

                // Casts down from 0.4 m past the hit, starting 1.5 × normalHeight above the feet,
                // to find the top surface. With normalHeight 1.8 the ray starts 2.7 m up and is
                // 3.24 m long.
                if (Physics.Raycast(transform.position + transform.forward * (lowHit.distance + 0.4f) + Vector3.up * (normalHeight * 1.5f), Vector3.down, out RaycastHit highHit, normalHeight * 1.8f, vaultMask, QueryTriggerInteraction.Ignore))
                {
                    float obstacleHeight = highHit.point.y - transform.position.y;
                    
                    // Accepts tops between 0.15 m and 1.3 × normalHeight above the feet, e.g. 2.34
                    // m at the default height.
                    if (obstacleHeight > 0.15f && obstacleHeight < normalHeight * 1.3f)
                    {
                        _isVaulting = true;
                        if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Vault, 1.0f);
                        _vaultStartPos = transform.position;
                        // Landing point is 0.35 m past the top hit along the facing direction and
                        // 0.05 m above it.
                        _vaultTargetPos = highHit.point + transform.forward * 0.35f + Vector3.up * 0.05f;
                        _vaultProgress = 0f;
                        
                        currentStamina -= jumpStaminaCost;
                        if (currentStamina <= 0) { currentStamina = 0; isStaminaExhausted = true; }
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs in LateUpdate, after HandleMovement has moved the body this frame.
    /// </summary>
    private void HandleTacticalCamera()
    {
        _targetHeight = isCrouching ? crouchHeight : normalHeight;
        float currentCamHeight = Mathf.Lerp(_cam.transform.localPosition.y, _targetHeight, Time.deltaTime * 8f);
        
        // Keeping the centre at half the height holds the collider's bottom at the feet when it
        // shrinks.
        _cc.height = isCrouching ? baseColliderHeight * 0.5f : baseColliderHeight;
        _cc.center = new Vector3(0, _cc.height / 2f, 0);

        float leanInput = 0f;
        if (Input.GetKey(KeyCode.Q)) leanInput = -1f; 
        if (Input.GetKey(KeyCode.E)) leanInput = 1f; 
        // E wins if both lean keys are held, and sprinting cancels lean.
        if (isSprinting) leanInput = 0f;

        _currentLeanPos = Mathf.Lerp(_currentLeanPos, leanInput * leanDistance, Time.deltaTime * 8f);
        _currentLeanRot = Mathf.Lerp(_currentLeanRot, leanInput * -leanAngle, Time.deltaTime * 8f);

        float targetStrafeTilt = -_inputXFrame * strafeTiltAngle;
        float targetMouseTilt = -_mouseXFrame * mouseTiltAngle;
        
        float posYoffset = 0f;
        float posXoffset = 0f;
        float bobCurveOffset = 0f;

        Vector3 currentFlatPos = new Vector3(transform.position.x, 0, transform.position.z);
        float frameTravelDistance = Vector3.Distance(currentFlatPos, _lastFlatPos);
        _lastFlatPos = currentFlatPos;

        // Speed comes from actual position change, so being blocked or pushed is reflected in the
        // bob.
        float currentSpeed = frameTravelDistance / Time.deltaTime;

        if (_cc.isGrounded && currentSpeed > 0.1f && _combat != null && !_combat.isDowned.Value && !_isVaulting)
        {
            // Example: at walkSpeed 3, moving 3 m/s gives ratio 1 and reduction 0.4; moving 4.5
            // m/s gives 1.5 and 0.6.
            float moveRatio = walkSpeed > 0 ? (currentSpeed / walkSpeed) : 1f;
            _bobTimer += Time.deltaTime * bobSpeed * moveRatio;
            
            // КОЭФФИЦИЕНТ ПЛАВНОСТИ: Сделал колыхание камеры гораздо более мягким
            float bobReduction = Mathf.Clamp(moveRatio * 0.4f, 0.2f, 1f);
            
            // abs(sin) dips twice per cycle while cos sways once, so the head drops on each step
            // and sways side to side per stride.
            posYoffset = -Mathf.Abs(Mathf.Sin(_bobTimer)) * (bobAmount * bobReduction * 0.15f);
            posXoffset = Mathf.Cos(_bobTimer) * (bobAmount * 0.4f * bobReduction);
            bobCurveOffset = Mathf.Cos(_bobTimer) * (bobReduction * 0.4f);

            _stepDistanceCounter += frameTravelDistance; 
            // Step lengths are in metres of flat travel.
            float stepLength = isCrouching ? 1.2f : (isSprinting ? 1.9f : 1.5f);

            if (_stepDistanceCounter >= stepLength)
            {
                if (_soundManager != null)
                {
                    float stepVolume = isSprinting ? 0.9f : (isCrouching ? 0.3f : 0.6f);
                    _soundManager.ExecuteStep(stepVolume);
                }

                // МОДУЛЬ АДРЕНАЛИНА ЗА ПРОДВИЖЕНИЕ: Начисляем до 30 лута за каждый шаг бойца!
                if (EconomyManager.Instance != null)
                {
                    int bonusLoot = UnityEngine.Random.Range(10, 31);
                    EconomyManager.Instance.AddMoneyLocal(bonusLoot);
                }

                _stepDistanceCounter = 0f;
            }
        }
        else
        {
            _bobTimer = Mathf.Lerp(_bobTimer, 0f, Time.deltaTime * 5f);
            // Starting at 1.0 makes the first step after stopping sound after 0.2, 0.5 or 0.9 m
            // instead of a full stride.
            _stepDistanceCounter = 1.0f; 
        }

        // Aiming cuts tilt to 15% and bob to 10%.
        if (_combat != null && _combat.isADS)
        {
            targetStrafeTilt *= 0.15f;
            targetMouseTilt *= 0.15f;
            posXoffset *= 0.1f;
            posYoffset *= 0.1f;
            bobCurveOffset *= 0.1f;
        }

        _currentStrafeTilt = Mathf.Lerp(_currentStrafeTilt, targetStrafeTilt, Time.deltaTime * tiltSmoothing);
        _currentMouseTilt = Mathf.Lerp(_currentMouseTilt, targetMouseTilt, Time.deltaTime * tiltSmoothing);

        _flinchIntensity = Mathf.Lerp(_flinchIntensity, 0f, Time.deltaTime * 10f);
        // Fresh random angles each frame on all three axes, shrinking as the intensity decays.
        float flinchPitch = Random.Range(-_flinchIntensity, _flinchIntensity);
        float flinchYaw = Random.Range(-_flinchIntensity, _flinchIntensity);
        float flinchRoll = Random.Range(-_flinchIntensity, _flinchIntensity);

        Vector3 targetPos = new Vector3(_currentLeanPos + posXoffset, currentCamHeight + posYoffset, 0);
        // Position is smoothed again, but rotation below is set directly so pitch and recoil
        // respond immediately.
        _cam.transform.localPosition = Vector3.Lerp(_cam.transform.localPosition, targetPos, Time.deltaTime * 15f);
        
        float camRollZ = _currentLeanRot + _currentStrafeTilt + _currentMouseTilt + bobCurveOffset + flinchRoll;
        // Camera yaw holds only the flinch, since the body already carries the real yaw.
        Quaternion targetRot = Quaternion.Euler(_verticalRotation + flinchPitch, flinchYaw, camRollZ);
        _cam.transform.localRotation = targetRot;
    }

    /// <summary>
    /// Vertical recoil moves pitch the same way as moving the mouse up; it is not clamped here, and
    /// the next HandleLook clamps it. Horizontal recoil adds a random yaw within ±hRecoil to the
    /// body.
    /// </summary>
    public void ApplyRecoil(float vRecoil, float hRecoil)
    {
        _verticalRotation -= vRecoil;
        float randomH = Random.Range(-hRecoil, hRecoil);
        transform.Rotate(0f, randomH, 0f);
    }
}
