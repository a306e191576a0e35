/*
 * Runs an options screen that edits per-player control settings and applies graphics and
 * simulation settings. A static PlayerControls array holds the settings for three players. Awake
 * fills it with defaults the first time any instance wakes. OnEnable then overwrites each entry
 * with the live values from FloatingWorldOrigin.playerInteracts and refreshes that player's
 * sliders. UI callbacks write into the selected player's entry, and OnDisable pushes every entry
 * back onto the players through AssignControlValues. Update slides the per-player panels so that
 * only the selected one rests at x 0; the remaining callbacks change the screen, clouds, ropes or
 * time of day directly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Pigeon;
using System.Linq;
using UnityEngine.SceneManagement;
using Mewlist.MassiveClouds;

public class OptionsMenu : MonoBehaviour
{
    public TextMeshProUGUI infoText;

    /// <summary>
    /// Index shared by playerControls, the per-player UI arrays, controls and playerButtons, so it
    /// must stay within all of them.
    /// </summary>
    public int selectedPlayer = 0;
    private const float menuMoveSpeed = 5.5f;

    /// <summary>
    /// One panel per player; Update moves the selected one to x 0 and all others toward x 3840.
    /// </summary>
    public RectTransform[] controls;
    public OutlineThicknessButton[] playerButtons;

    public static PlayerInteract menuPlayerInteract = null;

    /// <summary>
    /// Values are stored in real units, not slider units; each slider maps 0..100 onto 0..the
    /// matching Max constant, and the Default constants seed Awake.
    /// </summary>
    [System.Serializable]
    public struct PlayerControls
    {
        public float cursorSensitivity;
        public float lookSensitivity;
        public float zoomSensitivity;
        public float objectRotationSensitivity;
        public float cursorSize;
        public Color cursorColorInner;
        public Color cursorColorOuter;

        public const float cursorMax = 5f;
        public const float lookMax = 0.5f;
        public const float zoomMax = 12f;
        public const float objectRotationMax = 3f;
        public const float cursorSizeMax = 7f;

        public const float cursorDefault = 0.7f;
        public const float lookDefault = 0.04f;
        public const float zoomDefault = 2f;
        public const float objectRotationDefault = 1f;
        public const float cursorSizeDefault = 1f;
        /// <summary>
        /// Forced onto every outer color, both at startup and whenever the outer picker changes.
        /// </summary>
        public const float cursorOuterColorAlpha = 0.86f;
    }

    public EasySlider[] cursorSensitivitySliders;
    public EasySlider[] lookSensitivitySliders;
    public EasySlider[] zoomSensitivitySliders;
    public EasySlider[] objectRotationSensitivitySliders;
    public EasySlider[] cursorSizeSliders;
    public ColorPicker[] cursorColorInnerPickers;
    public ColorPicker[] cursorColorOuterPickers;
    public Transform[] cursorSizePreviews;

    /// <summary>
    /// Static, so settings outlive this component and are shared by every OptionsMenu instance;
    /// Awake sizes it to three players.
    /// </summary>
    public static PlayerControls[] playerControls;
    /// <summary>
    /// Static guard so defaults are written only once, even if the menu is created again later.
    /// </summary>
    private static bool assignedDefaults = false;

    public MassiveCloudsPhysicsCloud cloudRenderer;

    // item describe

    public void SetInfoCloudResolution()
    {
        infoText.text =
@"Cloud Quality

Affects the resolution of clouds as they get further away from the camera. Higher settings don't look much " +
"different, but the cost to GPU increases <b>exponentially</b> with higher settings." +
@"

HIGH GPU IMPACT
";
    }
    public void SetInfoResolution()
    {
        infoText.text = 
@"Resolution

Literally just resolution.";
    }
    public void SetInfoRopeSimQuality()
    {
        infoText.text =
@"Rope Simulation Quality

Affects the number of segments to be simulated on ropes." +
@"

HIGH CPU IMPACT";
    }
    public void SetInfoCursorSensitivity()
    {
        infoText.text =
@"Cursor/Crosshair Sensitivity

Affects how fast the cursor moves in menus.";
    }
    public void SetInfoLookSensitivity()
    {
        infoText.text =
@"Look Sensitivity

Affects how fast you can rotate the camera.";
    }
    public void SetInfoZoomSensitivity()
    {
        infoText.text =
@"Zoom Sensitivity

Affects how fast you can zoom the camera in and out.";
    }
    public void SetInfoObjectRotationSensitivity()
    {
        infoText.text =
@"Object Rotation Sensitivity

Affects how fast you can rotate things.";
    }
    public void SetInfoCursorSize()
    {
        infoText.text =
@"Cursor/Crosshair Size

Change the size of the cursor and crosshair.";
    }
    public void SetInfoCursorColor()
    {
        infoText.text =
@"Cursor/Crosshair Color

Change the color of the cursor and crosshair.";
    }
    public void SetInfoScreenMode()
    {
        infoText.text =
@"Screen Mode

I think you want fullscreen.";
    }

    // setting values
    public void SetCursorSensitivity(float value)
    {
        // Slider value 0..100 becomes a fraction; Mathf.Lerp clamps it, so 50 gives 2.5 and 150
        // still gives 5.
        playerControls[selectedPlayer].cursorSensitivity = Mathf.Lerp(0f, PlayerControls.cursorMax, value / 100f);
    }
    public void SetLookSensitivity(float value)
    {
        playerControls[selectedPlayer].lookSensitivity = Mathf.Lerp(0f, PlayerControls.lookMax, value / 100f);
    }
    public void SetZoomSensitivity(float value)
    {
        playerControls[selectedPlayer].zoomSensitivity = Mathf.Lerp(0f, PlayerControls.zoomMax, value / 100f);
    }
    public void SetObjectRotationSensitivity(float value)
    {
        playerControls[selectedPlayer].objectRotationSensitivity = Mathf.Lerp(0f, PlayerControls.objectRotationMax, value / 100f);
    }
    public void SetCursorSize(float value)
    {
        // Unlike the sensitivity setters, value is used directly as the 0..1 fraction, so 0.5
        // gives 3.5; the preview is rescaled at once to match.
        playerControls[selectedPlayer].cursorSize = Mathf.Lerp(0f, PlayerControls.cursorSizeMax, value);
        cursorSizePreviews[selectedPlayer].localScale = Vector3.one * playerControls[selectedPlayer].cursorSize;
    }
    public void SetCursorColorInner()
    {
        playerControls[selectedPlayer].cursorColorInner = cursorColorInnerPickers[selectedPlayer].GetColor();
    }
    public void SetCursorColorOuter()
    {
        playerControls[selectedPlayer].cursorColorOuter = cursorColorOuterPickers[selectedPlayer].GetColor();
        // The picker's own alpha is discarded in favor of the fixed outer alpha.
        playerControls[selectedPlayer].cursorColorOuter.a = PlayerControls.cursorOuterColorAlpha;

    }

    // post options functions
    public static void AssignControlValues(int player)
    {
        // Copies one player's stored settings onto the live player: sensitivities, then the same
        // size and colors on both cursor and crosshair, outer color on the root Graphic and inner
        // color on its first child.
        FloatingWorldOrigin.playerInteracts[player].cursorSensitivity = playerControls[player].cursorSensitivity;
        FloatingWorldOrigin.playerInteracts[player].playerLook.lookSensitivity = playerControls[player].lookSensitivity;
        FloatingWorldOrigin.playerInteracts[player].playerLook.zoomSensitivity = playerControls[player].zoomSensitivity;
        FloatingWorldOrigin.playerInteracts[player].objectRotationSensitivity = playerControls[player].objectRotationSensitivity;
        FloatingWorldOrigin.playerInteracts[player].cursor.transform.localScale = Vector3.one * playerControls[player].cursorSize;
        FloatingWorldOrigin.playerInteracts[player].cursor.GetComponent<Graphic>().color = playerControls[player].cursorColorOuter;
        FloatingWorldOrigin.playerInteracts[player].cursor.transform.GetChild(0).GetComponent<Graphic>().color = playerControls[player].cursorColorInner;
        FloatingWorldOrigin.playerInteracts[player].crosshair.localScale = Vector3.one * playerControls[player].cursorSize;
        FloatingWorldOrigin.playerInteracts[player].crosshair.GetComponent<Graphic>().color = playerControls[player].cursorColorOuter;
        FloatingWorldOrigin.playerInteracts[player].crosshair.GetChild(0).GetComponent<Graphic>().color = playerControls[player].cursorColorInner;
    }

    private void Awake()
    {
        // Runs the default setup only on the first Awake of any instance.
        if (!assignedDefaults)
        {
            assignedDefaults = true;

            playerControls = new PlayerControls[3];
            for (int i = 0; i < playerControls.Length; i++)
            {
                playerControls[i].cursorSensitivity = PlayerControls.cursorDefault;
                playerControls[i].lookSensitivity = PlayerControls.lookDefault;
                playerControls[i].zoomSensitivity = PlayerControls.zoomDefault;
                playerControls[i].objectRotationSensitivity = PlayerControls.objectRotationDefault;
                playerControls[i].cursorSize = PlayerControls.cursorSizeDefault;
                // Requires cursorSizePreviews to have at least three entries, one for each default
                // player.
                cursorSizePreviews[i].localScale = Vector3.one * PlayerControls.cursorSizeDefault;
                playerControls[i].cursorColorInner = new Color(0.1472f, 0.14f, 0.98f);
                playerControls[i].cursorColorOuter = new Color(0f, 0f, 0.09f, PlayerControls.cursorOuterColorAlpha);
            }
        }
    }

    private void Start()
    {
        SelectPlayer(-1);
    }

    /// <summary>
    /// Refreshes stored settings from the live players each time the menu opens, so edits made
    /// elsewhere are not lost; assumes no more than three players.
    /// </summary>
    private void OnEnable()
    {
        for (int i = 0; i < FloatingWorldOrigin.playerInteracts.Count; i++)
        {
            playerControls[i].cursorSensitivity = FloatingWorldOrigin.playerInteracts[i].cursorSensitivity;
            playerControls[i].lookSensitivity = FloatingWorldOrigin.playerInteracts[i].playerLook.lookSensitivity;
            playerControls[i].zoomSensitivity = FloatingWorldOrigin.playerInteracts[i].playerLook.zoomSensitivity;
            playerControls[i].objectRotationSensitivity = FloatingWorldOrigin.playerInteracts[i].objectRotationSensitivity;
            // Size is read back from the crosshair's x scale, which AssignControlValues sets
            // uniformly.
            playerControls[i].cursorSize = FloatingWorldOrigin.playerInteracts[i].crosshair.localScale.x;
            cursorSizePreviews[i].localScale = Vector3.one * playerControls[i].cursorSize;
            // Inner color comes from the crosshair's first child and outer from its root,
            // mirroring AssignControlValues.
            playerControls[i].cursorColorInner = FloatingWorldOrigin.playerInteracts[i].crosshair.GetChild(0).GetComponent<Graphic>().color;
            playerControls[i].cursorColorOuter = FloatingWorldOrigin.playerInteracts[i].crosshair.GetComponent<Graphic>().color;
           

            SetSliders(i);
        }
    }

    private void OnDisable()
    {
        // Closing the menu is what applies the edits to the players.
        for (int i = 0; i < FloatingWorldOrigin.playerInteracts.Count; i++)
        {
            AssignControlValues(i);
        }
    }

    void Update ()
    {
        for (int i = 0; i < controls.Length; i++)
        {
            if (i == selectedPlayer)
            {
                // Eases toward 0 by a fraction of the remaining distance each frame; at 60 fps the
                // fraction is about 0.09, and movement stops once within 0.001.
                if (controls[i].anchoredPosition.x > 0.001f)
                    controls[i].anchoredPosition = new Vector2(Mathf.Lerp(controls[i].anchoredPosition.x, 0f, menuMoveSpeed * Time.deltaTime), controls[i].anchoredPosition.y);
            }
            else
            {
                // Unselected panels ease out toward x 3840 the same way.
                if (controls[i].anchoredPosition.x < 3840 - 0.001f)
                    controls[i].anchoredPosition = new Vector2(Mathf.Lerp(controls[i].anchoredPosition.x, 3840, menuMoveSpeed * Time.deltaTime), controls[i].anchoredPosition.y);
            }
        }
    }

    /// <summary>
    /// Static multiplier that SetRopeSimQuality writes before asking every rope to rebuild.
    /// </summary>
    public static float ropeSimulationQuality = 1f;

    public void SelectPlayer(int player)
    {
        // Reselecting the current player only refreshes its sliders.
        if (player == selectedPlayer)
        {
            SetSliders(player);
            return;
        }

        // -1 is treated as player 0; Start passes -1 so that a fresh menu, whose selectedPlayer is
        // already 0, still goes through the full selection path.
        if (player == -1)
            player = 0;

        SetSliders(player);
        // The old button loses hover before the index changes, so only one button is highlighted.
        playerButtons[selectedPlayer].SetHover(false);
        selectedPlayer = player;
        playerButtons[selectedPlayer].SetHover(true);
    }

    private void SetSliders(int player)
    {
        // Inverse of the setters: real values become 0..100, so look sensitivity 0.04 gives 8;
        // cursor size and colors are not pushed back to their controls here.
        cursorSensitivitySliders[player].Value = Mathf.InverseLerp(0f, PlayerControls.cursorMax, playerControls[player].cursorSensitivity) * 100;
        lookSensitivitySliders[player].Value = Mathf.InverseLerp(0f, PlayerControls.lookMax, playerControls[player].lookSensitivity) * 100;
        zoomSensitivitySliders[player].Value = Mathf.InverseLerp(0f, PlayerControls.zoomMax, playerControls[player].zoomSensitivity) * 100;
        objectRotationSensitivitySliders[player].Value = Mathf.InverseLerp(0f, PlayerControls.objectRotationMax, playerControls[player].objectRotationSensitivity) * 100;
    }

    public void SetResolutionWidth(int width)
    {
        Screen.SetResolution(width, Screen.height, Screen.fullScreenMode);
    }

    public void SetResolutionHeight(int height)
    {
        Screen.SetResolution(Screen.width, height, Screen.fullScreenMode);
    }

    public void SetResolutionToDefault()
    {
        // Restores the display's current resolution while keeping the present screen mode.
        Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, Screen.fullScreenMode);
    }

    public void SetFullscreenMode(int mode)
    {
        // The int is cast straight to Unity's FullScreenMode, so the caller's option order must
        // match the enum's order.
        Screen.fullScreenMode = (FullScreenMode)mode;
    }
    public void SetCloudQualityLower(float quality)
    {
        // Lower control sets the physics cloud pass resolution, and the upper one sets the layered
        // pass.
        cloudRenderer.PhysicsCloudPass.resolution = quality;
    }
    public void SetCloudQualityUpper(float quality)
    {
        cloudRenderer.LayeredCloudPass.resolution = quality;
    }

    public void SetRopeSimQuality(float qualityMultiplier)
    {
        ropeSimulationQuality = qualityMultiplier;
        // Searches inactive objects too, so ropes that are currently hidden also rebuild with the
        // new quality; each object's first IRope is reset.
        var objects = FindObjectsOfType<GameObject>(true);
        foreach (var o in objects)
        {
            if (o.TryGetComponent(out IRope rope))
            {
                rope.ResetupRope();
            }
        }
    }



    public void Quit()
    {
        Application.Quit();
    }

    public void SetTimeOfDay(float value)
    {
        // Maps 0..1 onto hours 6..18, so 0.5 sets noon on the first AtmosPad found.
        FindObjectOfType<AtmosPad>().SetHour(value * 12f + 6f);
    }
}
