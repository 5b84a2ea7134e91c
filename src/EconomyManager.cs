using UnityEngine;
using Unity.Netcode;
using System.IO;
using System.Collections.Generic;

/// <summary>
/// Сериализуемая структура привязки скина к оперативнику.
/// </summary>
[System.Serializable]
public class OperatorSkinSave
{
    public string operatorName;
    public string equippedSkinId;
}

/// <summary>
/// Сериализуемая структура привязки скина к оружию.
/// </summary>
[System.Serializable]
public class WeaponSkinSave
{
    public string weaponName;
    public string equippedSkinId;
}

/// <summary>
/// Структура данных для сохранения профиля игрока на локальном диске.
/// </summary>
[System.Serializable]
public class PlayerProfileData
{
    public int totalMoney = 5000; // Начинаем с достаточной суммой для теста
    public float maxDistanceRecord;

    // Громкость
    public float myMoveVol = 1f, teamMoveVol = 0.6f, enemyMoveVol = 1f;
    public float myHitVol = 0.8f, teamHitVol = 0.8f, enemyHitVol = 1f;
    public float myWpnVol = 1f, teamWpnVol = 0.8f, enemyWpnVol = 1f;
    public float uiVol = 1f;
    public float worldEnvVol = 1f;
    public float lootImpactVol = 1f;
    
    // Настройки управления и графики
    public float mouseSens = 1.8f; 
    public int resolutionWidth = 1920;
    public int resolutionHeight = 1080;
    public int windowMode = 0;
    public int vsyncCount = 1;
    public int targetRefreshRate = 144;
    public bool useFSR = false;
    public float renderScale = 1f;
    
    // Системные базы данных выпущенных боевых пропусков
    public int selectedOperatorIndex = 0; 
    public List<string> unlockedBattlePasses = new List<string>();
    public List<string> unlockedRewards = new List<string>();
    public List<string> unlockedSkins = new List<string>();
    
    // База данных выбранных скинов персонажей и оружия
    public List<OperatorSkinSave> equippedSkins = new List<OperatorSkinSave>();
    public List<WeaponSkinSave> equippedWeaponSkins = new List<WeaponSkinSave>();

    /// <summary>
    /// ищет привязанный скин оператора и возвращает его айди
    /// </summary>
    public string GetEquippedSkinId(string opName)
    {
        if (equippedSkins != null)
        {
            foreach (var save in equippedSkins)
            {
                // The first matching entry wins. SetEquippedSkinId never adds a second entry for
                // the same name.
                if (save.operatorName == opName) { return save.equippedSkinId; }
            }
        }
        // This is returned both when the list is null and when no entry matches.
        return "operator_default";
    }

    /// <summary>
    /// привязывает или обновляет скин оператора в базе данных
    /// </summary>
    public void SetEquippedSkinId(string opName, string skinId)
    {
        // An existing entry is updated in place and a new one is appended only when none matches,
        // so each operator has at most one entry.
        if (equippedSkins == null) { equippedSkins = new List<OperatorSkinSave>(); }
        
        foreach (var save in equippedSkins)
        {
            if (save.operatorName == opName)
            {
                save.equippedSkinId = skinId;
                return;
            }
        }
        
        equippedSkins.Add(new OperatorSkinSave 
        { 
            operatorName = opName, 
            equippedSkinId = skinId 
        });
    }

    /// <summary>
    /// ищет привязанный скин оружия и возвращает его айди
    /// </summary>
    public string GetEquippedWeaponSkinId(string wpnName)
    {
        if (equippedWeaponSkins != null)
        {
            foreach (var save in equippedWeaponSkins)
            {
                if (save.weaponName == wpnName) { return save.equippedSkinId; }
            }
        }
        return "weapon_default";
    }

    /// <summary>
    /// привязывает или обновляет скин оружия в базе данных
    /// </summary>
    public void SetEquippedWeaponSkinId(string wpnName, string skinId)
    {
        // This follows the same rule as operators: at most one entry per weapon name.
        if (equippedWeaponSkins == null) { equippedWeaponSkins = new List<WeaponSkinSave>(); }
        
        foreach (var save in equippedWeaponSkins)
        {
            if (save.weaponName == wpnName)
            {
                save.equippedSkinId = skinId;
                return;
            }
        }
        
        equippedWeaponSkins.Add(new WeaponSkinSave 
        { 
            weaponName = wpnName, 
            equippedSkinId = skinId 
        });
    }
}

/// <summary>
/// Менеджер экономики и локального профиля игрока. 
/// Обеспечивает сохранение и загрузку данных в пользовательскую директорию Documents.
/// </summary>
public class EconomyManager : NetworkBehaviour
{
    public static EconomyManager Instance;
    /// <summary>
    /// The profile is static, so it survives scene loads and exists before any manager's Awake
    /// runs.
    /// </summary>
    public static PlayerProfileData Profile = new PlayerProfileData();
    // The squad's match-lost flag; PlayerCombat.IsMatchLost is bound to it in Awake, so it replicates.
    public NetworkVariable<bool> matchLost = new NetworkVariable<bool>(false);
    
    private static string CustomFolder
    {
        get
        {
            string docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            return Path.Combine(docs, "ZALROTRA - HIGHWAY");
        }
    }

    private static string SavePath
    { 
        get { return Path.Combine(CustomFolder, "player_profile.json"); } 
    }

    /// <summary>
    /// инициализирует синглтон и защищает профиль от дубликата скриптов между сценами
    /// </summary>
    private void Awake()
    {
        if (Instance == null) 
        { 
            Instance = this; 
            // The binding happens only on the surviving instance, so duplicates never rebind
            // IsMatchLost.
            PlayerCombat.IsMatchLost = matchLost;
            // Only the first instance persists across scenes. Later copies are destroyed below.
            DontDestroyOnLoad(gameObject); 
            LoadProfile(); 
        }
        else 
        { 
            Destroy(gameObject); 
        }
    }

    /// <summary>
    /// Загружает JSON-файл с диска. Создает новый профиль, если файл отсутствует.
    /// </summary>
    public static void LoadProfile() 
    {
        try
        {
            if (!Directory.Exists(CustomFolder)) { Directory.CreateDirectory(CustomFolder); }
            if (File.Exists(SavePath)) 
            { 
                string json = File.ReadAllText(SavePath); 
                // Lists that came back null are re-created below, so callers can add to them
                // without null checks.
                Profile = JsonUtility.FromJson<PlayerProfileData>(json); 
                
                if (Profile == null) { Profile = new PlayerProfileData(); }
                if (Profile.unlockedBattlePasses == null) { Profile.unlockedBattlePasses = new List<string>(); }
                if (Profile.unlockedRewards == null) { Profile.unlockedRewards = new List<string>(); }
                if (Profile.unlockedSkins == null) { Profile.unlockedSkins = new List<string>(); }
                if (Profile.equippedSkins == null) { Profile.equippedSkins = new List<OperatorSkinSave>(); }
                if (Profile.equippedWeaponSkins == null) { Profile.equippedWeaponSkins = new List<WeaponSkinSave>(); }
            } 
            else 
            { 
                Profile = new PlayerProfileData(); 
                // On first run the default profile is written to disk at once, so a file exists
                // from then on.
                SaveProfile(); 
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("[ECONOMY] Error loading profile: " + e.Message);
            // If the read or parse throws, Profile is never reassigned and keeps its previous
            // value. It is replaced only when it is null.
            if (Profile == null) { Profile = new PlayerProfileData(); }
        }
    }

    /// <summary>
    /// Сериализует профиль и записывает его в Documents/ZALROTRA - HIGHWAY/player_profile.json.
    /// </summary>
    public static void SaveProfile() 
    {
        try
        {
            if (!Directory.Exists(CustomFolder)) { Directory.CreateDirectory(CustomFolder); }
            // The output is pretty-printed. The whole profile is rewritten on every save.
            string jsonStr = JsonUtility.ToJson(Profile, true); 
            File.WriteAllText(SavePath, jsonStr); 
        }
        catch (System.Exception e)
        {
            Debug.LogError("[ECONOMY] Error saving profile: " + e.Message);
        }
    }

    /// <summary>
    /// Локальное начисление свободных средств с мгновенной записью на диск.
    /// </summary>
    public void AddMoneyLocal(int amount) 
    { 
        // The balance is clamped at 0, so a negative amount can lower it but never below zero.
        Profile.totalMoney = Mathf.Max(0, Profile.totalMoney + amount); 
        SaveProfile(); 
    }

    /// <summary>
    /// Локальное списание свободных средств.
    /// </summary>
    public void RemoveMoneyLocal(int amount) 
    { 
        // Removing more than the balance leaves 0, not a negative number.
        Profile.totalMoney = Mathf.Max(0, Profile.totalMoney - amount); 
        SaveProfile(); 
    }

    /// <summary>
    /// ClientRpc: Рассылает команду начисления награды всем клиентам, 
    /// каждый обновляет свой локальный баланс сам.
    /// </summary>
    [ClientRpc]
    public void AddMoneyToAllClientRpc(int amount) 
    { 
        // This runs on every client, host included. Each applies the same amount to its own local
        // profile and file.
        AddMoneyLocal(amount); 
    }

    /// <summary>
    /// ClientRpc: Команда на списание средств разлетается по сети, заставляя всех обновить свой JSON-кэш.
    /// </summary>
    [ClientRpc]
    public void RemoveMoneyFromAllClientRpc(int amount) 
    { 
        // Each client clamps at 0 on its own, so balances that differed before can end up
        // differing by a different amount after.
        RemoveMoneyLocal(amount); 
    }
}
