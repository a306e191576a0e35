/*
 * Contracts for objects the player collects, places or drops, uses, or inspects between begin and
 * end calls, that describe themselves as a title with left and right text, or that hold a rope
 * which can be set up again.
 */
using UnityEngine;

public interface ICollectable
{
    bool Collect(Transform player, PlayerInteract playerInteract);
    bool Place();
    void Drop();
}

public interface IInteractable
{
    void Interact(PlayerInteract playerInteract);
}

public interface IInspectable
{
    void BeginInteract(PlayerInteract playerInteract);
    void EndInteract(PlayerInteract playerInteract);
}

public interface IInteractInfo
{
    string GetTitleText();
    string GetTextLeft();
    string GetTextRight();
    int GetTextLines();
}

public interface IRope
{
    VertletRope GetRope();
    void ResetupRope();
}
