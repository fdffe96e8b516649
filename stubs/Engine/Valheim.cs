// Stand-ins for the Valheim classes that the plug-in patches, each doing its one game thing, so that the host
// can show whether the game takes input. NoInlining keeps the calls to them where Harmony's patches take hold.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public bool TookInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return true; }

    private void Update() { TookInput = TakeInput(); }
}

public class PlayerController : MonoBehaviour
{
    public bool TookInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return true; }

    private void Update() { TookInput = TakeInput(); }
}

public class Menu : MonoBehaviour
{
    public static bool IsOpen;

    // Escape opens and closes the escape menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) IsOpen = !IsOpen;
    }
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate() { UpdateMouseCapture(); }

    // In play the camera locks and hides the cursor; the menu frees it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        Cursor.lockState = Menu.IsOpen ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = Menu.IsOpen;
    }
}

public class Chat : MonoBehaviour
{
    public bool Updated;                // the host clears it before each frame

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { Updated = true; }
}

public class ZInput
{
    public static float Wheel;          // the mouse wheel this frame, set by the host: Valheim reads the device

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() { return Wheel; }
}
