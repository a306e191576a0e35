/*
 * Runs the title screen. A menu strip slides horizontally by menu index, and the scene camera
 * eases between preset poses. The back input steps through menus and cancels player pairing. For
 * single player, one player is spawned from the prefab with its own controls. For split screen,
 * devices are paired as they are used until two or three players have joined. Both paths share the
 * static FloatingWorldOrigin.players and playerInteracts lists, which hold the origin transform as
 * a placeholder while nobody has joined. When play begins, the player roots are activated and the
 * menu camera is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;
using TMPro;
using Pigeon;

public class StartMenu : MonoBehaviour
{
    public new Camera camera;

    /// <summary>
    /// Starts at −1. Index −1 is the screen that uses camera pose 0, and the menu strip's x target
    /// is menuIndex times menuLength.
    /// </summary>
    private int menuIndex = -1;
    public int mainMenuIndex;
    public float menuLength;
    public const float menuMoveSpeed = 15f;
    public RectTransform menuMove;

    public GameObject player;

    private bool threePlayers;

    public MovingMenu playMenu;

    public Pigeon.Button playerSelectBackButton;
    public Pigeon.Button[] playerSelectButtons;
    public RectTransform[] playerSelectButtonTransforms;
    public TextMeshProUGUI[] playerSelectText;
    public float playerSelectedAnimateSpeed;
    public GameObject twoPlayersButton;
    public GameObject threePlayersButton;

    /// <summary>
    /// These dividers are viewport fractions: the height divider splits the top and bottom players,
    /// and the width divider sets off a third player's right-hand column.
    /// </summary>
    [Range(0, 1)]
    public float playerHeightDivider = 0.5f;
    [Range(0, 1)]
    public float playerWidthDivider = 0.65f;

    public float defaultGamepadLookSensitivity;
    public float defaultGamepadZoomSensitivity;

    public Canvas canvas;
    public UICursor cursor;

    private bool pairingPlayers;

    /// <summary>
    /// This array is parallel to cameraRotations; MoveCamera takes the same index from both.
    /// </summary>
    public Vector3[] cameraPositions;
    public Vector3[] cameraRotations;
    public float cameraTransformSpeed;
    private IEnumerator cameraTransformCoroutine;

    public RectTransform loadingObject;

    private void Awake()
    {
        // The system cursor is locked and hidden; the UICursor drawn on the canvas is used
        // instead.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        cursor.Setup(canvas);
    }

    public void SetCursorSettings()
    {
        // The cursor takes its settings from player 0's options; child 0 is the inner part that
        // receives the inner colour.
        cursor.transform.localScale = Vector3.one * OptionsMenu.playerControls[0].cursorSize;
        cursor.sensitivity = OptionsMenu.playerControls[0].cursorSensitivity;
        cursor.GetComponent<Graphic>().color = OptionsMenu.playerControls[0].cursorColorOuter;
        cursor.transform.GetChild(0).GetComponent<Graphic>().color = OptionsMenu.playerControls[0].cursorColorInner;
    }

    public void StartDestroyLoadingObjectCoroutine()
    {
        StartCoroutine(DestroyLoadingObject());
    }

    private IEnumerator DestroyLoadingObject()
    {
        // Over one second of unscaled time, the loading panel slides from its current y to −2160
        // with exponential easing, and is then destroyed.
        float startPosition = loadingObject.anchoredPosition.y;

        float time = 0;

        while (time < 1)
        {
            time += 1 * Time.unscaledDeltaTime;
            if (time > 1) time = 1;

            loadingObject.anchoredPosition = new Vector2(loadingObject.anchoredPosition.x, Mathf.Lerp(startPosition, -2160, EaseFunctions.EaseInOutExponential(time)));

            yield return null;
        }

        Destroy(loadingObject.gameObject);
    }

    private void Update()
    {
        // Escape or the gamepad's east button acts as back. It is ignored on menu 0 while the play
        // menu is still at index −1.
        if ((Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) || (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame))
        {
            if (menuIndex == 0 && playMenu.menuIndex == -1) return;

            // While device pairing is listening, back cancels pairing. It unpairs and disposes
            // each joined player's controls, destroys all but the origin, and resets the lists to
            // the single origin placeholder.
            if (InputUser.listenForUnpairedDeviceActivity > 0)
            {
                print("aaaaaaaaaaaaaaaaaaaaa");

                StopAllCoroutines();
                InputUser.listenForUnpairedDeviceActivity = 0;
                InputUser.onUnpairedDeviceUsed -= PairPlayer;
                pairingPlayers = false;

                for (int i = 0; i < playerSelectButtons.Length; i++)
                {
                    print(i);
                    playerSelectButtons[i].SetHover(false);
                    playerSelectButtons[i].SetClick(false);
                }

                for (int i = 0; i < FloatingWorldOrigin.players.Count; i++)
                {
                    if (FloatingWorldOrigin.players[i].TryGetComponent(out InputManager inputManager))
                    {
                        InputUser.FindUserPairedToDevice(inputManager.controls.devices.Value[0])?.UnpairDevicesAndRemoveUser();
                        inputManager.controls?.Dispose();
                    }

                    if (FloatingWorldOrigin.players[i] != FloatingWorldOrigin.origin)
                        Destroy(FloatingWorldOrigin.players[i].parent.gameObject);
                }

                FloatingWorldOrigin.players.Clear();
                FloatingWorldOrigin.playerInteracts.Clear();

                FloatingWorldOrigin.players.Add(FloatingWorldOrigin.origin);

                print(FloatingWorldOrigin.players.Count + "|AAAAAAAAAAA");
            }

            // Back moves one step toward mainMenuIndex from either side, and reaching −1 sends the
            // camera back to pose 0.
            if (menuIndex < mainMenuIndex)
                menuIndex++;
            else if (menuIndex > mainMenuIndex)
                menuIndex--;

            if (menuIndex == -1)
                StartCameraTransformCoroutine(0);
        }

        // This is a frame-rate-dependent ease. At 60 fps, the strip covers 15/60, or a quarter, of
        // the remaining distance each frame.
        menuMove.localPosition = new Vector2(Mathf.Lerp(menuMove.localPosition.x, menuIndex * menuLength, menuMoveSpeed * Time.deltaTime), menuMove.localPosition.y);
    }

    [ContextMenu("Reset Camera Transform")]
    public void ResetCamera()
    {
        transform.position = cameraPositions[0];
        transform.eulerAngles = cameraRotations[0];
    }

    public void StartCameraTransformCoroutine(int cameraTransformIndex)
    {
        // Any running camera move is stopped first, so two coroutines never fight over the
        // transform.
        if (cameraTransformCoroutine != null) StopCoroutine(cameraTransformCoroutine);

        cameraTransformCoroutine = MoveCamera(cameraTransformIndex);
        StartCoroutine(cameraTransformCoroutine);
    }

    private IEnumerator MoveCamera(int cameraTransformIndex)
    {
        Vector3 startPosition = transform.position;
        Quaternion startRotation = transform.rotation;
        Quaternion endRotation = Quaternion.Euler(cameraRotations[cameraTransformIndex]);

        float time = 0;
        while (time < 1)
        {
            // The move takes 1 / cameraTransformSpeed seconds of unscaled time, so a speed of 0.5
            // gives two seconds; easing shapes the interpolation.
            time += cameraTransformSpeed * Time.unscaledDeltaTime;
            if (time > 1) time = 1;

            float t = EaseFunctions.EaseInOutQuartic(time);


            transform.position = Vector3.LerpUnclamped(startPosition, cameraPositions[cameraTransformIndex], t);
            transform.rotation = Quaternion.LerpUnclamped(startRotation, endRotation, t);

            yield return null;
        }

        // Clearing the handle lets the next StartCameraTransformCoroutine skip StopCoroutine.
        cameraTransformCoroutine = null;
    }

    public void IncreaseMenuIndex(int increase)
    {
        menuIndex += increase;
    }

    public void SetMenuIndex(int index)
    {
        menuIndex = index;
    }

    public void QuitToDesktop()
    {
        Application.Quit();
    }

    public void ResetDeviceSelect()
    {
        for (int i = 0; i < playerSelectButtons.Length; i++)
        {
            playerSelectButtons[i].SetClick(false);
            playerSelectButtons[i].SetHover(false);
        }

        twoPlayersButton.SetActive(false);
        threePlayersButton.SetActive(false);
    }

    public void SpawnSinglePlayer()
    {
        // Single player replaces the lists outright. The prefab's child 0 is the player transform,
        // and its controls are created and enabled without an InputUser pairing.
        FloatingWorldOrigin.players.Clear();
        FloatingWorldOrigin.playerInteracts.Clear();

        FloatingWorldOrigin.players.Add(Instantiate(player, FloatingWorldOrigin.origin).transform.GetChild(0));
        FloatingWorldOrigin.playerInteracts.Add(FloatingWorldOrigin.players[0].GetComponent<PlayerInteract>());

        InputManager inputManager = FloatingWorldOrigin.players[0].GetComponentInChildren<InputManager>();
        inputManager.controls = new PlayerControls();
        inputManager.controls.Player.SetCallbacks(inputManager);
        inputManager.controls.Enable();

        FloatingWorldOrigin.players[0].parent.gameObject.SetActive(true);
        OptionsMenu.AssignControlValues(0);

        // The menu camera is removed once the player, with its own camera, is active.
        Destroy(camera.gameObject);
    }

    public void BeginPairingPlayers(bool threePlayers)
    {
        // A second request is ignored while pairing is already in progress.
        if (pairingPlayers) return;

        FloatingWorldOrigin.players.Clear();
        // The origin goes in as a placeholder; PairPlayer removes it when the first device joins.
        FloatingWorldOrigin.players.Add(FloatingWorldOrigin.origin);
        FloatingWorldOrigin.playerInteracts.Clear();

        playerSelectButtons[0].SetHover(true);
        playerSelectButtons[0].SetClick(false);

        this.threePlayers = threePlayers;

        StartCoroutine(EnablePairing());

        pairingPlayers = true;
    }

    public void StopPairingPlayersEarly()
    {
        // Listening is forced back to zero here, rather than decremented, so no pending pairing
        // callback survives.
        InputUser.listenForUnpairedDeviceActivity = 0;
        InputUser.onUnpairedDeviceUsed -= PairPlayer;

        pairingPlayers = false;

        StopAllCoroutines();

        for (int i = 0; i < FloatingWorldOrigin.players.Count; i++)
        {
            // Only spawned players are cleaned up; the origin placeholder has no paired device or
            // controls.
            if (FloatingWorldOrigin.players[i] != FloatingWorldOrigin.origin)
            {
                InputUser.FindUserPairedToDevice(FloatingWorldOrigin.players[i].GetComponent<InputManager>().controls.devices.Value[0])?.UnpairDevicesAndRemoveUser();
                FloatingWorldOrigin.players[i].GetComponent<InputManager>().controls.Dispose();
                Destroy(FloatingWorldOrigin.players[i].parent.gameObject);
            }
        }

        FloatingWorldOrigin.players.Clear();
        FloatingWorldOrigin.playerInteracts.Clear();

        FloatingWorldOrigin.players.Add(FloatingWorldOrigin.origin);

    }

    private void OnDisable()
    {
        // Disabling the menu always stops listening for unpaired devices and releases PairPlayer.
        InputUser.listenForUnpairedDeviceActivity = 0;
        InputUser.onUnpairedDeviceUsed -= PairPlayer;

        pairingPlayers = false;
    }

    private IEnumerator EnablePairing()
    {
        // Waiting one frame means the subscription begins on the next frame, not the one in which
        // pairing was requested.
        yield return null;

        InputUser.onUnpairedDeviceUsed += PairPlayer;
        // listenForUnpairedDeviceActivity is a counter; PairPlayer decrements it once enough
        // players have joined.
        InputUser.listenForUnpairedDeviceActivity++;

    }

    private void PairPlayer(InputControl control, UnityEngine.InputSystem.LowLevel.InputEventPtr eventPtr)
    {
        // Only button presses can join a player, so stick or mouse movement never pairs a device.
        if(control is not ButtonControl)
        {
            print(0);
            return;
        }

        print(control.displayName);

        // Presses whose display name is Esc, Options or Menu never join a player.
        if (control.displayName == "Esc" || control.displayName == "Options" || control.displayName == "Menu")
        {
            print("werwerwerwer");
            return;
        }

        // A device already owned by a joined player is rejected, so one device cannot create two
        // players.
        if (FloatingWorldOrigin.playerInteracts.Count > 0)
        {
            for (int i = 0; i < FloatingWorldOrigin.players.Count; i++)
            {
                for (int j = 0; j < FloatingWorldOrigin.playerInteracts[i].GetComponent<InputManager>().controls.devices?.Count; j++)
                {
                    if (control.device == FloatingWorldOrigin.playerInteracts[i].GetComponent<InputManager>().controls.devices?[j])
                    {
                        print(1);
                        return;
                    }
                }

            }
        }

        // The first real player replaces the origin placeholder, so list indices then match player
        // numbers.
        if (FloatingWorldOrigin.players.Count == 1 && FloatingWorldOrigin.players[0] == FloatingWorldOrigin.origin)
        {
            print("A");
            FloatingWorldOrigin.players.RemoveAt(0);
        }

        print('a');


        // Each joining device gets its own InputUser, and the new player's actions are tied to
        // that user so they only read its devices.
        InputUser user = InputUser.PerformPairingWithDevice(control.device);

        GameObject newPlayer = Instantiate(player, FloatingWorldOrigin.origin);
        FloatingWorldOrigin.players.Add(newPlayer.transform.GetChild(0));
        FloatingWorldOrigin.playerInteracts.Add(FloatingWorldOrigin.players[FloatingWorldOrigin.players.Count - 1].GetComponent<PlayerInteract>());
        InputManager inputManager = FloatingWorldOrigin.players[FloatingWorldOrigin.players.Count - 1].GetComponentInChildren<InputManager>();
        inputManager.controls = new PlayerControls();
        inputManager.controls.Player.SetCallbacks(inputManager);
        inputManager.controls.Enable();
        user.AssociateActionsWithUser(inputManager.controls);

        print(2);

        string deviceName = FloatingWorldOrigin.players[FloatingWorldOrigin.players.Count - 1].GetComponent<InputManager>().controls.devices?[0].name;
        // A keyboard or mouse looks for its unpaired partner among the free devices. If one is
        // found, it is appended to the player's device list, and the label becomes Mouse &
        // Keyboard.
        if (deviceName == "Keyboard" || deviceName == "Mouse")
        {
            print(3);

            InputControlList<UnityEngine.InputSystem.InputDevice> unpairedDevices = InputUser.GetUnpairedInputDevices();

            int i = 0;

            for (; i < unpairedDevices.Count; i++)
            {
                print(unpairedDevices[i].name);
                if (deviceName == "Keyboard" && unpairedDevices[i].name == "Mouse" || deviceName == "Mouse" && unpairedDevices[i].name == "Keyboard")
                {
                    deviceName = "Mouse & Keyboard";

                    print(4);
                    break;
                }
            }

            if (i < unpairedDevices.Count)
            {
                List<UnityEngine.InputSystem.InputDevice> devices = FloatingWorldOrigin.players[FloatingWorldOrigin.players.Count - 1].GetComponent<InputManager>().controls.devices?.ToList();
                devices.Add(unpairedDevices[i]);
                FloatingWorldOrigin.players[FloatingWorldOrigin.players.Count - 1].GetComponent<InputManager>().controls.devices = new ReadOnlyArray<UnityEngine.InputSystem.InputDevice>(devices.ToArray());
            }
        }

        Camera playerCamera = newPlayer.GetComponentInChildren<Camera>();
        // New players stay inactive until everyone has joined.
        newPlayer.SetActive(false);

        // Viewports by join order, with dividers 0.5 and 0.65 and three players: the first is (0,
        // 0.5, 0.65, 0.5) at the top left, the second is (0, 0, 0.65, 0.5) at the bottom left, and
        // the third is (0.65, 0, 0.35, 1) down the right. With two players, the first two span the
        // full width.
        if (FloatingWorldOrigin.players.Count - 1 == 0)
        {
            playerCamera.rect = new Rect(0, playerHeightDivider, threePlayers ? playerWidthDivider : 1, 1 - playerHeightDivider);
            playerSelectButtons[1].SetHover(true);
        }
        else if (FloatingWorldOrigin.players.Count - 1 == 1)
        {
            playerCamera.rect = new Rect(0, 0, threePlayers ? playerWidthDivider : 1, playerHeightDivider);
            if (threePlayers) playerSelectButtons[2].SetHover(true);
        }
        else if (FloatingWorldOrigin.players.Count - 1 == 2)
        {
            playerCamera.rect = new Rect(playerWidthDivider, 0, 1 - playerWidthDivider, 1);
        }

        // Depth falls with join order, giving −1, −2 and −3, so earlier players' cameras draw
        // later.
        playerCamera.depth = -FloatingWorldOrigin.players.Count;

        playerSelectText[FloatingWorldOrigin.players.Count - 1].text = deviceName;
        if (deviceName != "Mouse & Keyboard")
        {
            // Any device other than the keyboard and mouse pair marks the player's input as a
            // gamepad.
            FloatingWorldOrigin.playerInteracts[FloatingWorldOrigin.players.Count - 1].input.gamepad = true;
        }

        playerSelectButtons[FloatingWorldOrigin.players.Count - 1].GetComponent<OutlineThicknessButton>().SetClick(true);

        // Pairing completes at three players in three-player mode and at two otherwise; the
        // listener is then removed before the final animation starts.
        if ((threePlayers && FloatingWorldOrigin.players.Count == 3) || (!threePlayers && FloatingWorldOrigin.players.Count == 2))
        {
            InputUser.onUnpairedDeviceUsed -= PairPlayer;
            InputUser.listenForUnpairedDeviceActivity--;
            print("DONE");

            StartCoroutine(OnAllPlayersPaired(FloatingWorldOrigin.players.Count));
        }


    }

    private IEnumerator OnAllPlayersPaired(int players)
    {
        float time = 0;

        while (time < 1)
        {
            // Each frame, every select button is lerped from its current rect toward its player's
            // screen rectangle by the eased factor.
            time += Time.deltaTime * playerSelectedAnimateSpeed;

            float t = EaseFunctions.EaseInOutQuintic(time);

            for (int i = 0; i < players; i++)
            {
                playerSelectButtonTransforms[i].anchoredPosition = Vector2.Lerp(playerSelectButtonTransforms[i].anchoredPosition, FloatingWorldOrigin.playerInteracts[i].ScreenCenter, t);
                playerSelectButtonTransforms[i].sizeDelta = Vector2.Lerp(playerSelectButtonTransforms[i].sizeDelta,
                    new Vector2(FloatingWorldOrigin.playerInteracts[i].ScreenRight - FloatingWorldOrigin.playerInteracts[i].ScreenLeft, FloatingWorldOrigin.playerInteracts[i].ScreenTop - FloatingWorldOrigin.playerInteracts[i].ScreenBottom),
                    t);
            }

            yield return null;
        }

        for (int i = 0; i < players; i++)
        {
            // The button components are destroyed, not their GameObjects.
            Destroy(playerSelectButtons[i]);
        }

        for (int i = 0; i < FloatingWorldOrigin.players.Count; i++)
        {
            // Every player after the first loses its AudioListener, leaving one listener in the
            // scene.
            if (i > 0)
                Destroy(FloatingWorldOrigin.playerInteracts[i].playerLook.GetComponent<AudioListener>());

            FloatingWorldOrigin.players[i].parent.gameObject.SetActive(true);
            // Each player is activated and given the control values stored for its index before
            // the menu camera is destroyed.
            OptionsMenu.AssignControlValues(i);
        }

        Destroy(camera.gameObject);
    }
}
