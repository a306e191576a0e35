/*
 * Each frame, slides a RectTransform along x, or along y when vertical is set, toward menuIndex *
 * menuLength at a fixed rate of 15 per second. Buttons change menuIndex either by a step or by
 * setting it directly.
 */
using UnityEngine;

public class MovingMenu : MonoBehaviour
{
    public RectTransform menu;
    public int mainMenuIndex;

    [HideInInspector]
    public int menuIndex;
    public float menuLength;
    public bool vertical;

    void Update()
    {
        menu.localPosition = vertical ? new Vector2(menu.localPosition.x, Mathf.Lerp(menu.localPosition.y, menuIndex * menuLength, 15 * Time.deltaTime)) : new Vector2(Mathf.Lerp(menu.localPosition.x, menuIndex * menuLength, 15 * Time.deltaTime), menu.localPosition.y);
    }

    public void IncreaseMenuIndex(int increase)
    {
        menuIndex += increase;
    }

    public void SetMenuIndex(int index)
    {
        menuIndex = index;
    }

}
