// Stand-in for the game (Valheim): the sign, its network view and stored data, the local player, wards,
// the camera, the input layer and the game's own text box, each with the game's plain behaviour.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public void Set(string name, string value) => m_strings[name] = value;

    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;

    // With one peer in the world, this machine already owns every object.
    public void ClaimOwnership() { }
}

public class Sign : MonoBehaviour
{
    public int m_characterLimit = 50;
    public string m_defaultText = "";
    public TMP_Text m_textWidget = new TMP_Text();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The game refreshes the label from the stored text as it runs.
    private void Update()
    {
        UpdateText();
    }

    public bool Interact(Player user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position)) return false;
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public void SetText(string text)
    {
        if (!PrivateArea.CheckAccess(transform.position)) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("text", text);
        UpdateText();
    }

    private void UpdateText()
    {
        m_textWidget.text = m_nview.GetZDO().GetString("text", m_defaultText);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public string m_name = "";

    public string GetPlayerName() => m_name;

    public bool TakeInput() => true;
}

// A ward: only the player who placed it may build or write inside its radius.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public string m_owner = "";

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point)
    {
        string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        foreach (PrivateArea area in m_allAreas)
            if (area.m_owner != me && Vector3.Distance(area.transform.position, point) <= area.m_radius) return false;
        return true;
    }
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    // The pointer is locked and hidden for mouse look.
    private void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

// The game's buttons, each read from the key it is bound to, and the mouse.
public class ZInput
{
    private static readonly Dictionary<string, KeyCode> Bindings = new Dictionary<string, KeyCode>
    {
        { "Jump", KeyCode.Space },
        { "JoyButtonB", KeyCode.JoystickButton1 },
    };

    public static bool TryGetBinding(string name, out KeyCode key) => Bindings.TryGetValue(name, out key);

    public static bool GetButton(string name) => TryGetBinding(name, out KeyCode key) && Input.GetKey(key);

    public static bool GetButtonDown(string name) => TryGetBinding(name, out KeyCode key) && Input.GetKeyDown(key);

    public static Vector2 GetMouseDelta() => new Vector2(Input.mousePositionDelta.x, Input.mousePositionDelta.y);

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

// The game's own text box, which a sign opens when it is used.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private Sign m_receiver;
    private int m_limit;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    // As the game's menus do, the cancel button is read every frame; it closes the box.
    private void Update()
    {
        if (ZInput.GetButtonDown("JoyButtonB")) m_visible = false;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(Sign receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_limit = charLimit;
        m_visible = true;
    }

    // The player types into the open box, which takes no more than its limit, and presses enter.
    public void Enter(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        m_receiver.SetText(text.Length > m_limit ? text.Substring(0, m_limit) : text);
    }
}
