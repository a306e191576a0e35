/*
 * Shows one input binding on a button and lets the player rebind it through MenuController,
 * ignoring button events until the remap callback returns.
 */
using Pigeon;
using TMPro;
using UnityEngine;

public class RebindButton : MonoBehaviour
{
    Button button;
    public TextMeshProUGUI text;
    public MenuController menuController;

    public enum InputBindings
    {
        Movement,
        Jump,
        Sprint,
        PrimaryAction,
        SecondaryAction,
        PrimaryInteract,
        SecondaryInteract,
        ScrollAction,
    }

    public InputBindings inputBinding;

    private void Start()
    {
        button = GetComponent<Button>();
        button.OnClickDown.AddListener(() => menuController.RemapInput(inputBinding, OnInputActionBound));
        button.OnClickDown.AddListener(() => button.ignoreEvents = true);
        text.text = menuController.GetInputKeybind(inputBinding);
    }

    void OnInputActionBound(string input)
    {
        // A null result keeps the old label, but the button is re-enabled either way.
        if (input != null)
        {
            text.text = input;
        }
        button.ignoreEvents = false;
    }

}
