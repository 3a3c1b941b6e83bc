/*
 * Unity component that checks the Overlord toggle combo every frame. While the manager's window is
 * open, it ticks the window status and refreshes the window about every two seconds.
 */
using Mafi;
using UnityEngine;

namespace StoragePP;

public class StoragePPTicker : MonoBehaviour
{
    public StoragePPManager Manager;
    private float _displayTimer = 0f;

    private void Start()
    {
        KeybindReader.Refresh();
    }

    private void Update()
    {
        if (KeybindReader.IsOverlordOwner && KeybindReader.IsComboDown("Overlord_ToggleWindow", "LeftAlt + W"))
        {
            Manager?.ToggleOverlord();
        }

        if (Manager == null || !Manager.IsWindowOpen) return;

        Manager.TickWindowStatus(Time.unscaledDeltaTime);

        _displayTimer += Time.deltaTime;
        if (_displayTimer >= 2.0f)
        {
            _displayTimer = 0f;
            Manager.RefreshWindow();
        }
    }
}
