// Stand-in for the game that WardZone patches: only the members that WardZone, the example and
// the tests call, with the game's rules for wards, chests, comfort and crafting stations. Names,
// private fields and parameter names are the game's, because WardZone finds them by name.
// Player.PlacePiece is the local player's building of a piece, as the example and the tests use it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that is the same on every machine and every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str)
            {
                hash = hash * 33 ^ c;
            }
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private long m_playerID;
    private string m_playerName = "";

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[" + type + "] " + msg);
    }

    // The piece's object with its ZNetView, Piece and T, set up by setup before they wake; then,
    // as when a player places a piece, its creator.
    public T PlacePiece<T>(Vector3 position, Action<T> setup = null) where T : Component
    {
        GameObject gameObject = new GameObject(typeof(T).Name);
        gameObject.SetActive(false);
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>();
        Piece piece = gameObject.AddComponent<Piece>();
        T component = piece as T ?? gameObject.AddComponent<T>();
        setup?.Invoke(component);
        gameObject.SetActive(true);
        piece.SetCreator(m_playerID);
        gameObject.GetComponent<PrivateArea>()?.Setup(m_playerName);
        return component;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1
    }
}

public class Localization
{
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
    }

    public void AddWords(string language, IDictionary<string, string> words)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> table))
        {
            m_languages[language] = table = new Dictionary<string, string>();
        }
        foreach (KeyValuePair<string, string> word in words)
        {
            table[word.Key] = word.Value;
        }
    }

    // Replaces each $token with the selected language's word; an unknown token shows as [token].
    public string Localize(string text)
    {
        m_languages.TryGetValue(m_language, out Dictionary<string, string> table);
        return Regex.Replace(text, @"\$(\w+)", match =>
            table != null && table.TryGetValue(match.Groups[1].Value, out string word) ? word : "[" + match.Groups[1].Value + "]");
    }
}

public class ZNet
{
    public static ZNet instance { get; } = new ZNet();

    // This peer's session, the owner of the objects it creates.
    public static long GetUID() => 1L;

    public double GetTimeSeconds() => Time.time;
}

public struct ZDOID : IComparable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public int CompareTo(ZDOID other)
    {
        int byUser = UserID.CompareTo(other.UserID);
        return byUser != 0 ? byUser : ID.CompareTo(other.ID);
    }
}

public class ZDO
{
    private static uint s_nextID;

    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private long m_owner = ZNet.GetUID();

    public ZDOID m_uid = new ZDOID(ZNet.GetUID(), ++s_nextID);

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;

    public void Set(int hash, long value)
    {
        m_longs[hash] = value;
    }

    public long GetOwner() => m_owner;

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool HasOwner() => m_owner != 0L;
}

public class ZNetView : MonoBehaviour
{
    // The data of an object loaded from the world; null when the object is new.
    public static ZDO m_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO();
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.GetOwner() == ZNet.GetUID();

    public bool HasOwner() => m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        m_zdo.SetOwner(ZNet.GetUID());
    }
}

public class Piece : MonoBehaviour
{
    private static readonly HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();

    private ZNetView m_nview;

    public string m_name = "";
    public int m_comfort;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_comfort > 0)
        {
            s_allComfortPieces.Add(this);
        }
    }

    private void OnDestroy()
    {
        s_allComfortPieces.Remove(this);
    }

    public long GetCreator() => m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);

    public void SetCreator(long uid)
    {
        m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();

    // The game's search: the comfort pieces within radius, placement ghosts left out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Piece piece in s_allComfortPieces)
        {
            if (piece.gameObject.layer != ghostLayer && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    private ZNetView m_nview;
    private Piece m_piece;
    private string m_creatorName = "";
    private bool m_enabled = true;
    private readonly Dictionary<long, string> m_permitted = new Dictionary<long, string>();
    private float m_markerShownAt = float.NegativeInfinity;

    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public float m_radius = 32f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public void Setup(string name)
    {
        m_creatorName = name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        ShowAreaMarker();
        string text = "Ward (" + (IsEnabled() ? "on" : "off") + ")\nBuilder: " + m_creatorName;
        if (m_permitted.Count > 0)
        {
            text += "\nPermitted: " + string.Join(", ", m_permitted.Values);
        }
        return text;
    }

    // The builder switches the ward on or off; anyone else writes himself in or out, on a
    // disabled ward only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || player == null)
        {
            return false;
        }
        if (m_piece.IsCreator())
        {
            SetEnabled(!IsEnabled());
            return true;
        }
        if (IsEnabled())
        {
            return false;
        }
        if (IsPermitted(player.GetPlayerID()))
        {
            RemovePermitted(player.GetPlayerID());
        }
        else
        {
            AddPermitted(player.GetPlayerID(), player.GetPlayerName());
        }
        return true;
    }

    // The circle shows for the frame in which it was asked for; looking at a ward asks every frame.
    public void ShowAreaMarker()
    {
        m_markerShownAt = Time.time;
    }

    public bool IsAreaMarkerShown() => m_markerShownAt == Time.time;

    private bool IsEnabled() => m_enabled;

    private void SetEnabled(bool enabled)
    {
        m_enabled = enabled;
    }

    private bool IsPermitted(long playerID) => m_permitted.ContainsKey(playerID);

    private void AddPermitted(long playerID, string playerName)
    {
        m_permitted[playerID] = playerName;
    }

    private void RemovePermitted(long playerID)
    {
        m_permitted.Remove(playerID);
    }

    private bool HaveLocalAccess() => m_piece.IsCreator() || IsPermitted(Player.m_localPlayer.GetPlayerID());

    // False where an enabled ward that covers the point denies the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            Vector3 center = area.transform.position;
            float dx = point.x - center.x, dz = point.z - center.z;
            if (area.IsEnabled() && Math.Sqrt(dx * dx + dz * dz) < area.m_radius + radius && !area.HaveLocalAccess())
            {
                return false;
            }
        }
        return true;
    }
}

public class Inventory
{
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public
    }

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory();
    }

    // A private chest is for its builder only.
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_piece.GetCreator() == playerID;

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
    }

    public Inventory GetInventory() => m_inventory;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    // A station of that name within its build range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }
}
